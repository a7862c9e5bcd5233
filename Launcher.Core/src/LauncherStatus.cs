/*
 * One status report of a running operation: its state, message, progress (0..100), byte counts
 * and, for PCK transfers, the archive's file counts and mirrors.
 */
namespace Launcher.Core;

public sealed record LauncherStatus(
    LauncherState State,
    string Message,
    double Progress = 0,
    long CompletedBytes = 0,
    long TotalBytes = 0,
    PckTransferStatus? PckTransfer = null)
{
    /// <summary>Bytes read from the network, where they differ from CompletedBytes.</summary>
    public long? NetworkBytes { get; init; }

    /// <summary>A local step (such as assembly) shown instead of the transfer details.</summary>
    public string? LocalOperation { get; init; }
}

public sealed record PckTransferStatus(
    string Archive,
    int VerifiedFiles,
    int TotalFiles,
    string Mirror,
    string? PreviousMirror);

public enum LauncherError
{
    UpdateCheckFailed,
    UpdateCanceled
}

public sealed class LauncherOperationException(LauncherError error, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public LauncherError Error { get; } = error;
}
