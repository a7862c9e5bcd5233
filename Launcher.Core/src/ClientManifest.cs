/*
 * The ordinary client file list: a version and each file's path, size and SHA-256.
 */
namespace Launcher.Core;

public sealed class ClientManifest
{
    public string Version { get; init; } = string.Empty;
    public IReadOnlyList<ClientManifestFile> Files { get; init; } = Array.Empty<ClientManifestFile>();
}

public sealed class ClientManifestFile
{
    public string Path { get; init; } = string.Empty;
    public long Size { get; init; }
    public string Sha256 { get; init; } = string.Empty;
}
