/*
 * Immutable value describing one completed file download, compared by value.
 */
namespace Launcher.Network;

public sealed record FileDownloadResult(
    string RelativePath,
    string TargetPath,
    string Mirror,
    long Bytes,
    string Sha256);
