/*
 * Converts per-file progress callbacks into batch totals and forwards them at a limited rate. The
 * reporter passes each report to the tracker under its own lock and then decides whether to
 * forward the snapshot. Dropped reports are still counted, so the next forwarded snapshot includes
 * them.
 */
namespace Launcher.Network;

/// <summary>Combined byte totals for a batch download or upload.</summary>
public sealed record BatchTransferSnapshot(
    long DownloadedBytes, long TotalBytes, int CompletedFiles, int TotalFiles)
{
    public long NetworkBytes { get; init; }
}

/// <summary>A throttled snapshot plus the file that produced it.</summary>
public sealed record BatchTransferUpdate(
    BatchTransferSnapshot Snapshot, FileDownloadProgress File);

/// <summary>Coalesces high-rate file progress to throttled batch updates.</summary>
public sealed class BatchTransferReporter : IProgress<FileDownloadProgress>
{
    private readonly object _gate = new();
    private readonly BatchTransferProgress _tracker;
    private readonly IProgress<BatchTransferUpdate> _target;
    /// <summary>
    /// Stopwatch timestamp of the last forwarded update; zero means nothing has been forwarded yet,
    /// so the first report always passes.
    /// </summary>
    private long _lastReport;

    public BatchTransferReporter(
        IEnumerable<(string Path, long Length)> files,
        IProgress<BatchTransferUpdate> target,
        bool requireVerifiedCompletion = false)
    {
        _tracker = new BatchTransferProgress(files, requireVerifiedCompletion);
        _target = target;
    }

    public void Report(FileDownloadProgress value) => Report(value, false);

    /// <summary>
    /// Marks the file as fully transferred and verified; when verification is required, this is the
    /// only call that can complete a file.
    /// </summary>
    public void CompleteFile(string path, long size) =>
        Report(new FileDownloadProgress(path, size, size, "verified", 0), true);

    private void Report(FileDownloadProgress value, bool verified)
    {
        lock (_gate)
        {
            BatchTransferSnapshot snapshot = _tracker.Update(value, verified);
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            // Only ordinary byte progress may be throttled; reports after a mirror switch, while
            // assembly waits, or once assembly has written every byte always go through. With no
            // Assembly, null compares unequal to TotalBytes.
            bool inProgress = value.PreviousMirror is null
                && value.Assembly is not { Waiting: true }
                && value.Assembly?.WrittenBytes != value.TotalBytes;
            // Drops the report if under 100 ms have passed since the last forward, unless every
            // file is now complete, so the final state is always forwarded.
            if (inProgress
                && _lastReport != 0
                && System.Diagnostics.Stopwatch.GetElapsedTime(_lastReport, now).TotalMilliseconds < 100
                && snapshot.CompletedFiles != snapshot.TotalFiles)
                return;
            _lastReport = now;
            _target.Report(new BatchTransferUpdate(snapshot, value));
        }
    }
}

/// <summary>
/// Turns independent per-file callbacks into one batch total. Both the total
/// and each file are capped so duplicate or late progress cannot make the
/// denominator or the numerator diverge.
/// </summary>
public sealed class BatchTransferProgress
{
    private readonly object _gate = new();
    private readonly Dictionary<string, (long, long, bool)> _files;
    private readonly long _totalBytes;
    private readonly bool _requireVerifiedCompletion;
    private long _downloadedBytes, _networkBytes;
    private int _completedFiles;

    public BatchTransferProgress(
        IEnumerable<(string Path, long Length)> files,
        bool requireVerifiedCompletion = false)
    {
        _requireVerifiedCompletion = requireVerifiedCompletion;
        _files = new Dictionary<string, (long, long, bool)>(StringComparer.OrdinalIgnoreCase);
        foreach ((string path, long length) in files)
        {
            // Paths are compared after Normalize and case-insensitively, so "a\B" and "A/b" count
            // as duplicates; the checked addition throws if the total overflows.
            if (length < 0 || !_files.TryAdd(Normalize(path), (length, 0, false)))
                throw new ArgumentException("Invalid or duplicate transfer path.", nameof(files));
            _totalBytes = checked(_totalBytes + length);
        }
    }

    public BatchTransferSnapshot Update(FileDownloadProgress progress, bool verified = false)
    {
        lock (_gate)
        {
            string path = Normalize(progress.RelativePath);
            if (!_files.TryGetValue(path, out (long Total, long Downloaded, bool Complete) file))
                throw new InvalidDataException("Transfer progress contains an unknown file.");

            // Once a verified file is complete, its count stays pinned to its size; otherwise the
            // report is clamped, so 150 of 100 becomes 100.
            long downloaded = _requireVerifiedCompletion && file.Complete
                ? file.Total : Math.Clamp(progress.DownloadedBytes, 0, file.Total);
            bool complete = _requireVerifiedCompletion
                ? file.Complete || (verified && downloaded == file.Total)
                : downloaded == file.Total;
            // Totals change by deltas from the stored entry: a file at 40 reported at 100 adds 60,
            // and a later report of 30 subtracts 70. Network bytes are summed as reported,
            // uncapped.
            _downloadedBytes += downloaded - file.Downloaded;
            _networkBytes += progress.NetworkBytesRead;
            _completedFiles += (complete ? 1 : 0) - (file.Complete ? 1 : 0);
            _files[path] = (file.Total, downloaded, complete);

            return new BatchTransferSnapshot(
                _downloadedBytes, _totalBytes, _completedFiles, _files.Count)
            { NetworkBytes = _networkBytes };
        }
    }

    private static string Normalize(string path) => path.Replace('\\', '/').Trim('/');
}
