/*
 * Builds the list of manifest files whose check result is anything other than Ok. Each manifest
 * path is matched to its check entry with separators normalized and case ignored. The plan exposes
 * the file count, total bytes and whether it is empty.
 */
using Launcher.Core;

namespace Launcher.Game;

public sealed record RepairPlan(IReadOnlyList<RepairPlanItem> Files)
{
    public int FileCount => Files.Count;

    /// <summary>
    /// Sums the sizes expected by the manifest, not the sizes found on disk.
    /// </summary>
    public long TotalBytes => Files.Sum(file => file.Size);

    public bool IsEmpty => Files.Count == 0;
}

public static class RepairPlanBuilder
{
    public static RepairPlan Build(ClientManifest manifest, ClientCheckSummary check)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(check);

        // ToDictionary throws if two check results share a normalized key, for example "a/b" and
        // "A\b".
        var checks = check.Files
            .ToDictionary(file => NormalizePath(file.RelativePath), StringComparer.OrdinalIgnoreCase);

        var items = new List<RepairPlanItem>();

        foreach (ClientManifestFile entry in manifest.Files)
        {
            string key = NormalizePath(entry.Path);
            // Every manifest entry needs a check result; check results with no manifest entry are
            // ignored.
            if (!checks.TryGetValue(key, out var result))
                throw new InvalidDataException(
                    "Для файла manifest отсутствует результат проверки:\r\n" + entry.Path);

            if (result.State != ClientFileState.Ok)
                items.Add(new RepairPlanItem(
                    entry.Path, entry.Size, entry.Sha256, result.State));
        }

        return new RepairPlan(items);
    }

    /// <summary>
    /// Replaces the alternate separator with the primary one, so on Windows "data/x.pak" becomes
    /// "data\x.pak".
    /// </summary>
    private static string NormalizePath(string path) =>
        path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
}
