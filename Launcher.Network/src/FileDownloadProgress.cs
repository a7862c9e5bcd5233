/*
 * Describes one file's progress within an attempt, with optional retry and archive-assembly
 * details that the batch reporter uses to decide whether to throttle.
 */
namespace Launcher.Network;

/// <summary>Per-file progress report.</summary>
public sealed record FileDownloadProgress(
    string RelativePath,
    long DownloadedBytes,
    long TotalBytes,
    string Mirror,
    int Attempt)
{
    /// <summary>Mirror this file failed on for its previous attempt.</summary>
    public string? PreviousMirror { get; init; }

    /// <summary>
    /// Bytes read from the network by this attempt;
    /// <see cref="DownloadedBytes"/> remains the file's absolute progress.
    /// </summary>
    public int NetworkBytesRead { get; init; }

    /// <summary>Wait before the next attempt, when this report announces one.</summary>
    public TimeSpan? CooldownDelay { get; init; }

    /// <summary>Present only while an archive is being assembled.</summary>
    public ArchiveAssemblyProgress? Assembly { get; init; }

    /// <summary>
    /// Zero when the size is zero or negative; otherwise clamped to 0..100, so 50 of 200 bytes
    /// gives 25.
    /// </summary>
    public double Percent => TotalBytes > 0
        ? Math.Clamp(100.0 * DownloadedBytes / TotalBytes, 0, 100)
        : 0;
}

public sealed record ArchiveAssemblyProgress(long WrittenBytes, bool Waiting);
