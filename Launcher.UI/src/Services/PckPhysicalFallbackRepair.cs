/*
 * Repairs one archive by first making every physical part correct inside a per-archive staging
 * folder under the client root, then moving the parts into the client tree with per-file backups.
 * RepairAsync checks each staged part by size and SHA-256 and downloads only those that fail,
 * using ranged parallel download for large parts and a single verified download otherwise. It then
 * swaps parts in manifest order, re-hashes every installed file, and on any exception restores the
 * backups in reverse order. The path helpers reject rooted, dot-segment or escaping paths, so
 * staging and installing both stay inside their roots.
 */
using System.Security.Cryptography;
using Launcher.Core;
using Launcher.Network;

namespace Launcher.UI.Services;

internal static class PckPhysicalFallbackRepair
{
    /// <summary>
    /// Staging folder under the client root, with one subfolder per archive; it is deleted only
    /// after a successful install, so valid parts left by a failed run are reused.
    /// </summary>
    private const string StageDirectoryName = ".welrirel-pck-full-stage";
    /// <summary>
    /// 64 MiB (67,108,864 bytes); only parts at least this large can take the parallel range path.
    /// </summary>
    private const long ParallelDownloadMinimumSize = 64L * 1024 * 1024;
    /// <summary>
    /// 32 MiB, passed to the parallel downloader as its chunk size.
    /// </summary>
    private const int ParallelDownloadChunkSize = 32 * 1024 * 1024;
    /// <summary>
    /// 1 MiB read buffer for hashing.
    /// </summary>
    private const int HashBufferSize = 1024 * 1024;

    /// <summary>
    /// Returns the archive name, part count and summed part sizes. Throws before any I/O if the
    /// archive name, hashes or paths are malformed, or if there are no parts or no mirrors.
    /// </summary>
    public static async Task<PckPhysicalFallbackRepairResult> RepairAsync(
        string clientRoot,
        PckArchiveManifest archive,
        IReadOnlyList<string> mirrors,
        BatchTransferReporter progress,
        CancellationToken cancellationToken = default,
        IProgress<string>? phaseProgress = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientRoot);
        ArgumentNullException.ThrowIfNull(archive);
        ArgumentNullException.ThrowIfNull(mirrors);
        ArgumentNullException.ThrowIfNull(progress);
        ValidateArchiveName(archive.Name);
        if (archive.Files.Count == 0)
            throw new InvalidDataException($"У PCK {archive.Name} отсутствуют физические части.");
        if (mirrors.Count == 0)
            throw new InvalidOperationException("Для full-PCK fallback не заданы зеркала.");

        // Trailing separators are trimmed so the root-plus-separator prefix test in
        // EnsureInsideRoot sees one form of the root.
        var clientFull = Path.GetFullPath(clientRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!Directory.Exists(clientFull))
            throw new DirectoryNotFoundException($"ClientRoot не найден: {clientFull}");
        // ValidateArchiveName has already refused separators and dot names; EnsureInsideRoot is a
        // second check on the combined path.
        var stageRoot = Path.GetFullPath(Path.Combine(clientFull + Path.DirectorySeparatorChar, StageDirectoryName, archive.Name));
        EnsureInsideRoot(clientFull, stageRoot);
        Directory.CreateDirectory(stageRoot);

        // Counts every part, including ones already valid in staging; checked arithmetic throws
        // OverflowException instead of wrapping.
        long totalBytes = 0;
        (var currentMirrors, var retainedMirrors) = DownloadMirrorOrder.SplitReleaseMirrors(mirrors);
        foreach (var file in archive.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ValidatePhysicalFile(file);
            var stagedPath = ResolveInsideRoot(stageRoot, file.Path);
            phaseProgress?.Report($"Проверка подготовленного файла: {file.Path}");
            // A staged part that already matches size and hash is not downloaded again, which lets
            // an interrupted repair resume.
            if (!await IsValidFileAsync(stagedPath, file.Size, file.Sha256, cancellationToken))
            {
                phaseProgress?.Report($"Скачивание: {file.Path}");
                // Parallel only when the part is at least 64 MiB, no leftover ".download" file
                // exists for it, and half the free space on the staging drive covers it: with 10
                // GiB free, parts up to 5 GiB qualify.
                if (file.Size >= ParallelDownloadMinimumSize
                    && !File.Exists(stagedPath + ".download")
                    && new DriveInfo(Path.GetPathRoot(stageRoot)!).AvailableFreeSpace / 2 >= file.Size)
                    await ParallelRangeDownloader.DownloadAsync(
                        stageRoot,
                        file.Path,
                        file.Size,
                        file.Sha256,
                        currentMirrors,
                        progress,
                        cancellationToken,
                        ParallelDownloadChunkSize,
                        retainedMirrors,
                        true);
                else
                    await VerifiedFileDownloader.DownloadAndReplaceAsync(
                        stageRoot,
                        file.Path,
                        file.Size,
                        file.Sha256,
                        mirrors,
                        progress: progress,
                        cancellationToken: cancellationToken);
            }
            // Reported complete whether it was downloaded or already valid.
            progress.CompleteFile(file.Path, file.Size);
            totalBytes = checked(totalBytes + file.Size);
        }

        phaseProgress?.Report($"Подготовка установки: {archive.Name}");
        // Backups live under the staging root and are cleared first, so .bak files from an earlier
        // failed run cannot be restored by mistake.
        var backupRoot = Path.Combine(stageRoot, "__backup");
        if (Directory.Exists(backupRoot))
            Directory.Delete(backupRoot, recursive: true);
        Directory.CreateDirectory(backupRoot);

        // Records are kept in install order so rollback can undo them newest first.
        var swaps = new List<SwapRecord>(archive.Files.Count);
        try
        {
            for (var index = 0; index < archive.Files.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var entry = archive.Files[index];
                var source = ResolveInsideRoot(stageRoot, entry.Path);
                var destination = ResolveInsideRoot(clientFull, entry.Path);
                var destinationDirectory = Path.GetDirectoryName(destination);
                if (!string.IsNullOrWhiteSpace(destinationDirectory))
                    Directory.CreateDirectory(destinationDirectory);
                // Named by index ("007.bak" for index 7), so parts with the same file name in
                // different folders never share a backup.
                var backup = Path.Combine(backupRoot, $"{index:D3}.bak");
                var hadOriginal = File.Exists(destination);
                if (hadOriginal)
                    File.Move(destination, backup, overwrite: true);
                // The record is added before the new file is moved in, so a failed move still
                // restores the original.
                var record = new SwapRecord(destination, backup, hadOriginal, NewInstalled: false);
                swaps.Add(record);

                phaseProgress?.Report($"Установка: {entry.Path}");
                File.Move(source, destination, overwrite: true);
                // Set only after the move succeeds, so rollback deletes a destination only when it
                // holds the new file.
                swaps[^1] = record with { NewInstalled = true };
            }

            // All files are re-hashed after every swap is done; a mismatch throws into the
            // rollback below.
            foreach (var entry in archive.Files)
            {
                var destination = ResolveInsideRoot(clientFull, entry.Path);
                phaseProgress?.Report($"Финальная проверка: {entry.Path}");
                if (!await IsValidFileAsync(destination, entry.Size, entry.Sha256, cancellationToken))
                    throw new InvalidDataException($"Full-PCK fallback verification failed: {entry.Path}");
            }
        }
        catch
        {
            // Undoes newest first: delete the new file, then move the backup back if there was an
            // original. Errors per record are swallowed so later records still get restored, and
            // the original exception, cancellation included, is rethrown.
            for (int index = swaps.Count - 1; index >= 0; index--)
            {
                var record = swaps[index];
                try
                {
                    if (record.NewInstalled && File.Exists(record.Destination))
                        File.Delete(record.Destination);
                    if (record.HadOriginal && File.Exists(record.Backup))
                        File.Move(record.Backup, record.Destination, overwrite: true);
                }
                catch
                {
                }
            }
            throw;
        }

        // Removes staged parts and backups; a failed delete does not fail the repair.
        try { Directory.Delete(stageRoot, recursive: true); } catch { }
        return new PckPhysicalFallbackRepairResult(archive.Name, archive.Files.Count, totalBytes);
    }

    /// <summary>
    /// Missing file or wrong length returns false without hashing; the hex comparison ignores case.
    /// </summary>
    private static async Task<bool> IsValidFileAsync(string path, long expectedSize, string expectedSha256, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
            return false;
        var info = new FileInfo(path);
        if (info.Length != expectedSize)
            return false;
        await using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            HashBufferSize,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
        return string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both slash kinds become the platform separator and empty segments are dropped, so "a//b/c"
    /// resolves like "a/b/c". Rooted paths and any "." or ".." segment throw before the final
    /// containment check.
    /// </summary>
    private static string ResolveInsideRoot(string root, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            throw new InvalidDataException("Пустой physical PCK path.");
        var normalized = relativePath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        if (Path.IsPathRooted(normalized))
            throw new InvalidDataException($"Абсолютный PCK path запрещён: {relativePath}");

        var parts = normalized.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || parts.Any(part => part is "." or ".."))
            throw new InvalidDataException($"Некорректный physical PCK path: {relativePath}");
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var resolved = Path.GetFullPath(Path.Combine(normalizedRoot + Path.DirectorySeparatorChar, Path.Combine(parts)));
        EnsureInsideRoot(normalizedRoot, resolved);
        return resolved;
    }

    /// <summary>
    /// The path must start with the root plus a separator, ignoring case, so the root itself and a
    /// sibling such as "C:\game2\x" under root "C:\game" are both rejected.
    /// </summary>
    private static void EnsureInsideRoot(string root, string path)
    {
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var normalizedPath = Path.GetFullPath(path);
        var prefix = normalizedRoot + Path.DirectorySeparatorChar;
        if (!normalizedPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("PCK fallback path вышел за пределы допустимого root.");
    }

    /// <summary>
    /// Zero size is allowed; the hash must parse as hex and be exactly 32 bytes (64 hex
    /// characters).
    /// </summary>
    private static void ValidatePhysicalFile(PckArchivePhysicalFile file)
    {
        ArgumentNullException.ThrowIfNull(file);
        if (string.IsNullOrWhiteSpace(file.Path))
            throw new InvalidDataException("Physical PCK path пуст.");
        if (file.Size < 0)
            throw new InvalidDataException($"Некорректный размер physical PCK: {file.Path}");
        byte[] hash;
        try
        {
            hash = Convert.FromHexString(file.Sha256);
        }
        catch (Exception exception)
        {
            throw new InvalidDataException($"Некорректный physical PCK SHA-256: {file.Path}", exception);
        }
        if (hash.Length != SHA256.HashSizeInBytes)
            throw new InvalidDataException($"Physical PCK SHA-256 должен быть 32 bytes: {file.Path}");
    }

    /// <summary>
    /// The archive name must be a single path segment because it names the staging subfolder.
    /// </summary>
    private static void ValidateArchiveName(string archiveName)
    {
        if (string.IsNullOrWhiteSpace(archiveName))
            throw new InvalidDataException("PCK ArchiveName пуст.");
        if (archiveName.Contains(Path.DirectorySeparatorChar) || archiveName.Contains(Path.AltDirectorySeparatorChar)
            || archiveName is "." or "..")
            throw new InvalidDataException($"Некорректный PCK ArchiveName: {archiveName}");
    }

    /// <summary>
    /// One install step: where the file went, its backup, whether an original existed, and whether
    /// the new file was moved in.
    /// </summary>
    private sealed record SwapRecord(string Destination, string Backup, bool HadOriginal, bool NewInstalled);
}
