/*
 * Immutable record holding a downloaded update package's path, size, SHA-256 checksum and source.
 */
namespace Launcher.SelfUpdate;

public sealed record LauncherUpdatePackageResult(
    string PackagePath,
    long Size,
    string Sha256,
    Uri Source
);
