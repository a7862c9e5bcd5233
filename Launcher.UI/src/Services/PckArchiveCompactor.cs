/*
 * Compacts the server archive and checks a rebuilt archive against expected per-entry hashes.
 * Compaction passes the path, the server key profile, an empty collection and null to
 * RepackSinglePart. VerifyEquivalent reopens the archive with the server profile and requires a
 * valid table offset and the expected version. It then hashes every entry and demands exactly the
 * expected set of paths, sizes and SHA-256 values.
 */
using PckCore;

namespace Launcher.UI.Services;

internal static partial class PckArchiveCompactor
{
    private const long MaxSinglePartSize = int.MaxValue - 255L;

    public static void CompactServerArchive(string archivePath)
    {
        RepackSinglePart(archivePath, LauncherPckPrivateProfile.Server, [], null);
    }

    private static void VerifyEquivalent(
        string archivePath,
        int expectedVersion,
        IReadOnlyDictionary<string, PckEntryHash> expected)
    {
        PckArchiveInfo info = PckReader.ReadInfo(archivePath, LauncherPckPrivateProfile.Server);
        if (!info.OffsetValid || info.Version != expectedVersion)
        {
            throw new InvalidDataException("Пересобранный PCK имеет неверную версию или таблицу.");
        }

        IReadOnlyList<PckArchiveEntry> entries = PckEntryReader.ReadEntries(archivePath, LauncherPckPrivateProfile.Server);
        // Paths become forward-slashed with edge slashes trimmed and are keyed ignoring case, so
        // "a\b\" and "/A/b" are one key. Two entries that collide after this make ToDictionary
        // throw.
        Dictionary<string, PckEntryHash> actual = PckEntryHasher.ComputeAll(archivePath, entries)
            .ToDictionary(entry => NormalizePath(entry.Path), StringComparer.OrdinalIgnoreCase);
        // Equal counts plus every expected path being found means the two sets match exactly, with
        // no extra entries left over.
        if (actual.Count != expected.Count)
        {
            throw new InvalidDataException("Количество файлов в пересобранном PCK не совпадает с пакетом правок.");
        }

        foreach ((string path, PckEntryHash value) in expected)
        {
            if (!actual.TryGetValue(path, out PckEntryHash? actualValue)
                || value.Size != actualValue.Size
                || !string.Equals(value.Sha256, actualValue.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Содержимое пересобранного PCK отличается: " + path);
            }
        }
    }

    private static string NormalizePath(string path) => path.Replace('\\', '/').Trim('/');
}
