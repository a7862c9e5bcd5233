/*
 * Records for repair payloads staged as local files, each tied to its repair operation, with the
 * stage root and byte total.
 */
using System.Security.Cryptography;
using Launcher.Core;
using Launcher.Network;

namespace Launcher.UI.Services;

internal sealed record PckStagedPayloadFile(
    PckInternalRepairOperation Operation,
    string LocalPath);

internal sealed record PckInternalPayloadStageResult(
    string ArchiveName,
    string StageRoot,
    IReadOnlyList<PckStagedPayloadFile> Files,
    long TotalBytes)
{
    public int FileCount => Files.Count;
}

/*
 * Downloads the payload files that a PCK repair plan needs into a per-archive staging folder under
 * the client root, and checks each one against its SHA-256. StageAsync validates the archive name
 * and every download path, then sizes the worker pool from the CPU count and the available memory.
 * It can let a bundle stager fill slots first, then downloads the rest in parallel, reusing any
 * file already on disk whose length and hash both match. Large files may use ranged downloads, and
 * the others go through a verified downloader with a per-file mirror order and a shared cooldown.
 * Cleanup later deletes the same staging folder.
 */

internal static class PckInternalPayloadStager
{
    /// <summary>
    /// Worker count for modest machines, and the cap for plans that are not dominated by many small
    /// files.
    /// </summary>
    private const int StandardParallelDownloads = 8;
    /// <summary>
    /// Also the largest value accepted for maxParallelDownloads.
    /// </summary>
    private const int SmallResourceParallelDownloads = 32;
    private const string StageDirectoryName = ".welrirel-pck-stage";
    /// <summary>
    /// 64 MiB; only files at least this large are candidates for ranged downloads.
    /// </summary>
    private const long RangeDownloadThreshold = 64L * 1024L * 1024L;

    public static async Task<PckInternalPayloadStageResult> StageAsync(
        string clientRoot,
        PckInternalRepairPlan plan,
        IReadOnlyList<string> mirrors,
        BatchTransferReporter progress,
        CancellationToken cancellationToken = default,
        int? maxParallelDownloads = null,
        PckPayloadBundle? bundle = null,
        BatchTransferReporter? packageProgress = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientRoot);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(mirrors);
        ArgumentNullException.ThrowIfNull(progress);
        ValidateArchiveName(plan.ArchiveName);

        // Deletes need no payload, so only adds and replaces are fetched; downloads, destinations
        // and staged all share the same index.
        var downloads = plan.Operations
            .Where(item => item.Kind != PckInternalRepairOperationKind.Delete)
            .ToList();
        // Mirrors are only required when there is something to download, so a plan with only
        // deletes passes with none.
        if (downloads.Count > 0 && mirrors.Count == 0) {
            throw new InvalidOperationException("Для PCK Repair не заданы зеркала загрузки.");
        }

        // Dropping the trailing separator lets the check below append exactly one, e.g. "C:\Game\"
        // becomes "C:\Game" and the stage path must start with "C:\Game\".
        var root = Path.GetFullPath(clientRoot)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var stageRoot = Path.GetFullPath(Path.Combine(
            root + Path.DirectorySeparatorChar,
            StageDirectoryName,
            plan.ArchiveName));
        if (!stageRoot.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("PCK staging path выходит за пределы клиента.");
        }

        Directory.CreateDirectory(stageRoot);
        if (maxParallelDownloads.HasValue &&
            (maxParallelDownloads.Value < 1 || maxParallelDownloads.Value > SmallResourceParallelDownloads)) {
            throw new ArgumentOutOfRangeException(nameof(maxParallelDownloads));
        }
        // The trailing separator stops a sibling folder whose name merely starts with the stage
        // name from passing the containment check.
        var stageBoundary = stageRoot.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var destinations = new string[downloads.Count];
        var destinationSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long totalBytes = 0;
        for (var index = 0; index < downloads.Count; index++) {
            var operation = downloads[index];
            // Rejects empty or rooted paths, negative sizes and any "." or ".." segment, splitting
            // on both slash kinds.
            if (string.IsNullOrWhiteSpace(operation.DownloadPath)
                || Path.IsPathRooted(operation.DownloadPath)
                || operation.Size < 0
                || operation.DownloadPath.Replace('\\', '/')
                    .Split('/', StringSplitOptions.None)
                    .Any(part => part is "." or "..")) {
                throw new InvalidDataException("Некорректный путь PCK payload.");
            }
            // Convert.FromHexString throws on non-hex or odd-length text; valid hex of the wrong
            // length is rejected here, since exactly 64 hex digits give 32 bytes.
            if (Convert.FromHexString(operation.Sha256).Length != SHA256.HashSizeInBytes) {
                throw new InvalidDataException("Некорректный SHA-256 PCK payload.");
            }
            var destination = Path.GetFullPath(Path.Combine(
                stageRoot,
                operation.DownloadPath));
            // The case-insensitive set rejects two operations that resolve to the same file, e.g.
            // "a/B.dat" and "A\b.dat".
            if (!destination.StartsWith(stageBoundary, StringComparison.OrdinalIgnoreCase)
                || !destinationSet.Add(destination)) {
                throw new InvalidDataException("Повторный путь или выход за пределы PCK staging.");
            }
            destinations[index] = destination;
            // checked makes an overflowing total throw OverflowException instead of wrapping.
            totalBytes = checked(totalBytes + operation.Size);
        }

        // Sum of the two largest files of at least 64 MiB, e.g. 100 MiB + 80 MiB = 180 MiB, or 0
        // when there are none; it serves as extra disk headroom for ranged downloads.
        var rangeHeadroom = downloads
            .Where(operation => operation.Size >= RangeDownloadThreshold)
            .OrderByDescending(operation => operation.Size)
            .Take(2)
            .Sum(operation => operation.Size);
        var gcMemory = GC.GetGCMemoryInfo();
        var bulkWorkerLimit = GetBulkWorkerLimit(
            Environment.ProcessorCount,
            gcMemory.TotalAvailableMemoryBytes);
        var useRanges = rangeHeadroom > 0
            && bulkWorkerLimit > StandardParallelDownloads
            && new DriveInfo(Path.GetPathRoot(stageRoot)!).AvailableFreeSpace >=
                totalBytes + rangeHeadroom;
        // An explicit value wins; otherwise 512+ files averaging ≤256 KiB use the full bulk limit,
        // and anything else gets min(8, limit / 2), e.g. limit 16 gives 8 and limit 8 gives 4.
        var workers = maxParallelDownloads ??
            (downloads.Count >= 512 && totalBytes / downloads.Count <= 256L * 1024L
                ? bulkWorkerLimit
                : Math.Min(StandardParallelDownloads, bulkWorkerLimit / 2));
        // Current mirrors feed ranged downloads and come first in each file's order; retained
        // mirrors come after them.
        var (currentMirrors, retainedMirrors) =
            DownloadMirrorOrder.SplitReleaseMirrors(mirrors);
        var mirrorCooldown = new MirrorCooldown();
        // A non-null slot marks a finished file, whether the bundle stager or the loop below
        // filled it.
        var staged = new PckStagedPayloadFile[downloads.Count];
        // The bundle is only tried when free space minus all payload bytes still covers it, and
        // only if it has already started on disk or no individual payload or its .download partial
        // exists yet.
        if (bundle is not null && packageProgress is not null) {
            var availableFreeSpace = new DriveInfo(Path.GetPathRoot(stageRoot)!).AvailableFreeSpace;
            var packagePath = Path.Combine(stageRoot, bundle.Path);
            var packageExists = File.Exists(packagePath) || File.Exists(packagePath + ".download");
            if (availableFreeSpace - totalBytes >= bundle.Size
                && (packageExists || !destinations.Any(path =>
                    File.Exists(path) || File.Exists(path + ".download")))) {
                await PckBundleStager.StageAsync(
                    stageRoot,
                    bundle,
                    downloads,
                    destinations,
                    staged,
                    mirrors,
                    allowRanges: bulkWorkerLimit > StandardParallelDownloads,
                    freeSpace: availableFreeSpace - totalBytes,
                    packageProgress,
                    progress,
                    cancellationToken);
            }
        }
        await Parallel.ForEachAsync(
            Enumerable.Range(0, downloads.Count),
            new ParallelOptions {
                MaxDegreeOfParallelism = workers,
                CancellationToken = cancellationToken,
            },
            async (index, token) => {
                // Slots already filled by the bundle stager are skipped.
                if (staged[index] is not null) {
                    return;
                }
                var operation = downloads[index];
                var path = destinations[index];
                var reuse = false;
                // An existing file is kept only when both its length and its SHA-256 match;
                // otherwise it falls through to a download.
                if (File.Exists(path) && new FileInfo(path).Length == operation.Size) {
                    await using var input = new FileStream(
                        path,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read,
                        64 * 1024,
                        FileOptions.SequentialScan | FileOptions.Asynchronous);
                    var hash = await SHA256.HashDataAsync(input, token);
                    reuse = CryptographicOperations.FixedTimeEquals(
                        hash,
                        Convert.FromHexString(operation.Sha256));
                }
                if (!reuse) {
                    // A file with a leftover .download partial always goes through the verified
                    // downloader, even when it is large.
                    if (useRanges
                        && operation.Size >= RangeDownloadThreshold
                        && !File.Exists(path + ".download")) {
                        await ParallelRangeDownloader.DownloadAsync(
                            stageRoot,
                            operation.DownloadPath,
                            operation.Size,
                            operation.Sha256,
                            currentMirrors,
                            progress,
                            token,
                            32 * 1024 * 1024,
                            retainedMirrors,
                            true);
                    } else {
                        // Concat places every retained mirror after all current mirrors for this
                        // file.
                        var orderedMirrors = DownloadMirrorOrder
                            .ForFile(currentMirrors, index)
                            .Concat(DownloadMirrorOrder.ForFile(retainedMirrors, index))
                            .ToArray();
                        await VerifiedFileDownloader.DownloadAndReplaceAsync(
                            stageRoot,
                            operation.DownloadPath,
                            operation.Size,
                            operation.Sha256,
                            orderedMirrors,
                            progress,
                            token,
                            mirrorCooldown);
                    }
                }
                // The slot is set only after success; a failing download faults
                // Parallel.ForEachAsync, which cancels the other workers and rethrows.
                staged[index] = new PckStagedPayloadFile(operation, path);
                progress.CompleteFile(operation.DownloadPath, operation.Size);
            });

        // Staged files keep plan order, and totalBytes counts reused files as well.
        return new PckInternalPayloadStageResult(
            plan.ArchiveName,
            stageRoot,
            staged,
            totalBytes);
    }

    /// <summary>
    /// Tiers: ≤4 cores or &lt;6 GiB gives 8, ≤8 cores or &lt;12 GiB gives 16, anything larger gives
    /// 32; e.g. 8 cores with 32 GiB gives 16.
    /// </summary>
    private static int GetBulkWorkerLimit(int processorCount, long memoryBytes)
    {
        if (processorCount <= 4 || memoryBytes < 6L * 1024L * 1024L * 1024L) {
            return StandardParallelDownloads;
        }

        if (processorCount <= 8 || memoryBytes < 12L * 1024L * 1024L * 1024L) {
            return StandardParallelDownloads * 2;
        }

        return SmallResourceParallelDownloads;
    }

    /// <summary>
    /// Rebuilds the same stage path as StageAsync with the same checks, then deletes it
    /// recursively; a missing folder is not an error.
    /// </summary>
    public static void Cleanup(string clientRoot, string archiveName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientRoot);
        ValidateArchiveName(archiveName);
        var root = Path.GetFullPath(clientRoot)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var stageRoot = Path.GetFullPath(Path.Combine(
            root + Path.DirectorySeparatorChar,
            StageDirectoryName,
            archiveName));
        if (!stageRoot.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("PCK staging cleanup path выходит за пределы клиента.");
        }

        if (Directory.Exists(stageRoot)) {
            Directory.Delete(stageRoot, recursive: true);
        }
    }

    /// <summary>
    /// The name becomes one segment of the stage path, so separators, invalid file-name characters
    /// and "." or ".." are refused.
    /// </summary>
    private static void ValidateArchiveName(string archiveName)
    {
        if (string.IsNullOrWhiteSpace(archiveName)) {
            throw new InvalidDataException("PCK ArchiveName пуст.");
        }
        if (archiveName is "." or ".."
            || archiveName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || archiveName.Contains(Path.DirectorySeparatorChar)
            || archiveName.Contains(Path.AltDirectorySeparatorChar)) {
            throw new InvalidDataException($"Некорректный PCK ArchiveName: {archiveName}");
        }
    }

}
