/*
 * Compares the entries inside a client's main .pck archive against a manifest, and later confirms
 * that an in-place repair changed only the planned entries. Check finds the physical archive under
 * the client root and hashes every inner entry. It then sorts manifest files into equal, missing
 * and changed, and lists unmatched archive entries as extra. Paths that PckExternalManagedPaths
 * marks for the archive are skipped on both sides. With captureSnapshot set, Check keeps a
 * PckArchiveStream open during the read and records entries and part stamps, which VerifyDelta
 * later compares against after the repair.
 */
using Launcher.Core;
using PckCore;

namespace Launcher.UI.Services;

internal static class PckInternalChecker
{
    public static PckInternalCheckSummary Check(
        string clientRoot,
        PckArchiveManifest archive,
        PckInternalManifest expectedManifest,
        IProgress<PckHashProgress>? progress = null,
        bool captureSnapshot = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientRoot);
        ArgumentNullException.ThrowIfNull(archive);
        ArgumentNullException.ThrowIfNull(expectedManifest);

        // The same external-managed filter is applied to the actual entries below, so those paths
        // never show up as missing or extra.
        var expected = expectedManifest.Files
            .Where(file => !PckExternalManagedPaths.IsExternalManaged(archive.Name, file.Path))
            .ToArray();
        // Only the first file ending in .pck, in any case, is checked; an archive without one is
        // rejected.
        var physicalPck = archive.Files.FirstOrDefault(file =>
            file.Path.EndsWith(".pck", StringComparison.OrdinalIgnoreCase));
        if (physicalPck is null)
        {
            throw new InvalidDataException($"Для архива {archive.Name} не найден основной .pck.");
        }
        var clientFullPath = Path.GetFullPath(clientRoot);
        var path = Path.GetFullPath(Path.Combine(
            clientFullPath,
            NormalizePhysicalPath(physicalPck.Path)));
        // The trailing separator stops a sibling folder from passing the prefix test: client
        // C:\Game accepts C:\Game\data.pck but not C:\GameOld\data.pck.
        var clientPrefix = clientFullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        if (!path.StartsWith(clientPrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("PCK path выходит за пределы клиента.");
        }
        if (!File.Exists(path))
        {
            // With no archive on disk, every expected file counts as missing and the actual and
            // equal counts are zero.
            return new PckInternalCheckSummary(
                archive.Name,
                expected.Length,
                0,
                0,
                expected,
                Array.Empty<PckInternalFile>(),
                Array.Empty<string>());
        }
        // The stream is opened before the entries are read and disposed when Check returns, so the
        // part stamps taken for the snapshot come from that same open stream.
        using var snapshotLock = captureSnapshot ? new PckArchiveStream(path) : null;
        var readable = LauncherPckPrivateProfile.OpenReadable(path);
        var entries = readable.Entries;
        var privateHashes = PckEntryHasher.ComputeAll(path, entries, progress);
        // Keys are normalized and compared ignoring case; ToDictionary throws if two entries
        // normalize to the same path.
        var actual = privateHashes
            .Where(item => !PckExternalManagedPaths.IsExternalManaged(archive.Name, item.Path))
            .ToDictionary(
                item => NormalizeInternalPath(item.Path),
                StringComparer.OrdinalIgnoreCase);
        var expectedByPath = expected.ToDictionary(
            item => NormalizeInternalPath(item.Path),
            StringComparer.OrdinalIgnoreCase);

        var equalCount = 0;
        var missing = new List<PckInternalFile>();
        var changed = new List<PckInternalFile>();
        foreach (var (internalPath, expectedFile) in expectedByPath)
        {
            // A manifest file counts as equal only when its path exists with the same size and a
            // SHA-256 matching ignoring case.
            if (!actual.TryGetValue(internalPath, out var actualFile))
            {
                missing.Add(expectedFile);
            }
            else if (actualFile.Size != expectedFile.Size ||
                     !string.Equals(actualFile.Sha256, expectedFile.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                changed.Add(expectedFile);
            }
            else
            {
                equalCount++;
            }
        }

        // Extra entries keep their original archive path and are sorted case-insensitively so the
        // output order is stable.
        var extra = actual
            .Where(item => !expectedByPath.ContainsKey(item.Key))
            .Select(item => item.Value.Path)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Cached hashes go into the snapshot only for a single-part archive read with the
        // SourceClient profile; otherwise that slot is null.
        return new PckInternalCheckSummary(
            archive.Name,
            expectedByPath.Count,
            actual.Count,
            equalCount,
            missing,
            changed,
            extra,
            snapshotLock is null
                ? null
                : new PckCheckSnapshot(
                    path,
                    readable.Profile,
                    entries,
                    snapshotLock.GetPartStamps(),
                    snapshotLock.PartCount == 1 &&
                    readable.Profile == LauncherPckPrivateProfile.SourceClient
                        ? privateHashes
                        : null));
    }

    public static PckInternalCheckSummary VerifyDelta(
        string archiveName,
        PckCheckSnapshot snapshot,
        PckInternalManifest manifest,
        PckInternalRepairPlan plan)
    {
        using var archiveLock = new PckArchiveStream(snapshot.Path);
        var serverEntries = PckEntryReader.ReadEntries(snapshot.Path, LauncherPckPrivateProfile.Server);
        var checkedByPath = snapshot.Entries.ToDictionary(
            entry => NormalizeInternalPath(entry.Path));
        var expectedFiles = manifest.Files
            .Where(file => !PckExternalManagedPaths.IsExternalManaged(archiveName, file.Path))
            .ToDictionary(
                file => NormalizeInternalPath(file.Path));
        // Only non-delete operations are expected to appear as rewritten entries; a duplicate
        // normalized path in the snapshot, manifest or plan makes ToDictionary throw.
        var operationsByPath = plan.Operations
            .Where(operation => operation.Kind != PckInternalRepairOperationKind.Delete)
            .ToDictionary(
                operation => NormalizeInternalPath(operation.Path));
        var foundPaths = new HashSet<string>();
        var repaired = new List<PckArchiveEntry>(operationsByPath.Count);
        foreach (var entry in serverEntries)
        {
            if (PckExternalManagedPaths.IsExternalManaged(archiveName, entry.Path))
            {
                continue;
            }
            var normalized = NormalizeInternalPath(entry.Path);
            // Every archive entry must be unique, listed in the manifest and of the manifest size.
            if (!foundPaths.Add(normalized) ||
                !expectedFiles.TryGetValue(normalized, out var expected) ||
                entry.Size != expected.Size)
            {
                throw new InvalidDataException($"Неверная запись после PCK delta: {entry.Path}");
            }
            if (operationsByPath.ContainsKey(normalized))
            {
                repaired.Add(entry);
            }
            else if (!checkedByPath.TryGetValue(normalized, out var original) || original != entry)
            {
                throw new InvalidDataException($"PCK delta изменила проверенную запись: {entry.Path}");
            }
        }
        // Every found path already matched a distinct manifest key, so equal counts mean no
        // manifest file is absent; the second test requires every planned path to have appeared.
        if (foundPaths.Count != expectedFiles.Count || repaired.Count != operationsByPath.Count)
        {
            throw new InvalidDataException("После PCK delta отсутствуют записи из манифеста.");
        }
        // Only repaired entries are rehashed, because unplanned ones were proven equal to the
        // snapshot; a plan touching 2 of 500 files hashes 2.
        var repairedHashes = PckEntryHasher.ComputeAll(snapshot.Path, repaired);
        foreach (var hash in repairedHashes)
        {
            var expected = expectedFiles[NormalizeInternalPath(hash.Path)];
            if (!string.Equals(hash.Sha256, expected.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"SHA-256 после PCK delta не совпал: {hash.Path}");
            }
        }
        // Reaching here, every expected file is present and verified, so the found and equal
        // counts match and the lists are empty.
        return new PckInternalCheckSummary(
            archiveName,
            expectedFiles.Count,
            foundPaths.Count,
            foundPaths.Count,
            Array.Empty<PckInternalFile>(),
            Array.Empty<PckInternalFile>(),
            Array.Empty<string>());
    }

    /// <summary>
    /// Turns both slash kinds into the platform separator and drops leading ones, so Path.Combine
    /// does not treat the path as rooted.
    /// </summary>
    private static string NormalizePhysicalPath(string path)
    {
        return path
            .Replace('/', Path.DirectorySeparatorChar)
            .Replace('\\', Path.DirectorySeparatorChar)
            .TrimStart(Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// For example, \Data\Cfg.ini becomes data/cfg.ini, the key form used for manifest, snapshot
    /// and archive paths alike.
    /// </summary>
    private static string NormalizeInternalPath(string path)
    {
        return path.Replace('\\', '/').TrimStart('/').ToLowerInvariant();
    }
}
