/*
 * Keeps the guild icons inside the client archive element/surfaces.pck, under its guildicons\
 * folder, equal to the icon manifest. PckExternalManagedPaths marks exactly that folder of that
 * archive, so the PCK index check leaves it to this updater. SyncAsync returns at once when the
 * stored revision equals the manifest's and no verification is forced. Otherwise it hashes the
 * icons in the archive, downloads and checks the ones that differ or are missing, writes them with
 * PckDeltaWriter (deleting icons the manifest no longer lists) and saves the revision.
 */
using System.Text.Json;
using Launcher.Core;
using Launcher.Network;
using PckCore;

namespace Launcher.UI.Services;

internal static class PckExternalManagedPaths
{
    private const string GuildIconsArchive = "surfaces";
    internal const string GuildIconsFolder = "guildicons\\";

    public static bool IsExternalManaged(string archiveName, string path) =>
        string.Equals(archiveName, GuildIconsArchive, StringComparison.OrdinalIgnoreCase) &&
        path.Replace('/', '\\').TrimStart('\\').StartsWith(GuildIconsFolder, StringComparison.OrdinalIgnoreCase);
}

internal sealed record GuildIconsSyncResult(int ReplacedFiles, string Message);

internal static class GuildIconsUpdater
{
    private const string StageDirectoryName = ".welrirel-guild-icons";

    private sealed record IconsManifest(string Revision, IReadOnlyList<ClientManifestFile> Files);

    public static async Task<GuildIconsSyncResult> SyncAsync(
        LauncherConfig config,
        bool forceVerify,
        CancellationToken cancellationToken)
    {
        byte[] body = await RemoteMetadataHttp.GetAsync(config.GuildIconsManifestUrl, cancellationToken);
        IconsManifest manifest = JsonSerializer.Deserialize<IconsManifest>(body, RemoteMetadataHttp.Options)
            ?? throw new InvalidDataException("Manifest иконок кланов пуст.");
        if (string.IsNullOrWhiteSpace(manifest.Revision) || manifest.Files is null)
            throw new InvalidDataException("Manifest иконок кланов некорректен.");

        string revisionPath = Path.Combine(config.ClientRoot, "element", "userdata", "welrirel", "guild-icons-revision");
        if (!forceVerify && File.Exists(revisionPath) &&
            string.Equals(File.ReadAllText(revisionPath).Trim(), manifest.Revision, StringComparison.Ordinal))
            return new GuildIconsSyncResult(0, "Иконки кланов актуальны. Ревизия: " + manifest.Revision);

        string archivePath = Path.Combine(config.ClientRoot, "element", "surfaces.pck");
        PckReadableArchive readable = LauncherPckPrivateProfile.OpenReadable(archivePath);
        var icons = readable.Entries.Where(entry => PckExternalManagedPaths.IsExternalManaged("surfaces", entry.Path)).ToArray();
        var actual = PckEntryHasher.ComputeAll(archivePath, icons)
            .ToDictionary(icon => icon.Path.ToLowerInvariant());

        string stageRoot = Path.Combine(config.ClientRoot, StageDirectoryName);
        // The files lie beside the manifest: its URL up to the last slash.
        string source = config.GuildIconsManifestUrl[..(config.GuildIconsManifestUrl.LastIndexOf('/') + 1)];
        var operations = new List<PckDeltaOperation>();
        var listed = new HashSet<string>();
        try
        {
            foreach (ClientManifestFile file in manifest.Files)
            {
                string path = PckExternalManagedPaths.GuildIconsFolder + file.Path.Replace('/', '\\').TrimStart('\\');
                listed.Add(path.ToLowerInvariant());
                if (actual.TryGetValue(path.ToLowerInvariant(), out PckEntryHash? current) &&
                    current.Size == file.Size &&
                    string.Equals(current.Sha256, file.Sha256, StringComparison.OrdinalIgnoreCase))
                    continue;

                FileDownloadResult download = await VerifiedFileDownloader.DownloadAndReplaceAsync(
                    stageRoot, file.Path, file.Size, file.Sha256, [source], null, cancellationToken);
                operations.Add(new PckDeltaOperation(
                    current is null ? PckDeltaOperationKind.Add : PckDeltaOperationKind.Replace,
                    current?.Path ?? path,
                    download.TargetPath,
                    file.Size,
                    file.Sha256));
            }

            operations.AddRange(actual.Values
                .Where(icon => !listed.Contains(icon.Path.ToLowerInvariant()))
                .Select(icon => new PckDeltaOperation(PckDeltaOperationKind.Delete, icon.Path)));
            if (operations.Count > 0)
                PckDeltaWriter.Apply(archivePath, readable.Profile, LauncherPckPrivateProfile.Server, operations);
        }
        finally
        {
            if (Directory.Exists(stageRoot))
                Directory.Delete(stageRoot, true);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(revisionPath)!);
        File.WriteAllText(revisionPath, manifest.Revision);
        return new GuildIconsSyncResult(
            operations.Count,
            operations.Count == 0
                ? "Иконки кланов актуальны. Ревизия: " + manifest.Revision
                : $"Иконки кланов обновлены: {operations.Count}. Ревизия: {manifest.Revision}");
    }
}
