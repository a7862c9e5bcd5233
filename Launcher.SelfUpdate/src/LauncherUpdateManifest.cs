/*
 * The launcher update manifest and its checks, and the decision LauncherUpdatePlanner builds from
 * it. Validate refuses a version that does not parse, an entry executable that is not a plain
 * relative path, a package URL that is not absolute HTTP(S), a size below one byte and a hash that
 * is not 64 hex digits, each with InvalidDataException.
 */
namespace Launcher.SelfUpdate;

public sealed class LauncherUpdateManifest
{
    public string Version { get; init; } = string.Empty;
    public string EntryExecutable { get; init; } = string.Empty;
    public string PackageUrl { get; init; } = string.Empty;
    public long Size { get; init; }
    public string Sha256 { get; init; } = string.Empty;
}

public sealed record LauncherUpdateDecision(
    bool IsUpdateAvailable,
    Version CurrentVersion,
    Version? LatestVersion,
    LauncherUpdateManifest Manifest);

public static class LauncherUpdateManifestLoader
{
    public static void Validate(LauncherUpdateManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (!System.Version.TryParse(manifest.Version, out _))
            throw new InvalidDataException("Некорректная версия обновления: " + manifest.Version);

        string entry = manifest.EntryExecutable ?? string.Empty;
        if (string.IsNullOrWhiteSpace(entry) ||
            Path.IsPathRooted(entry) ||
            entry.Split('/', '\\').Any(static part => part is "" or "." or ".."))
            throw new InvalidDataException("Некорректный путь файла обновления: " + entry);

        if (!Uri.TryCreate(manifest.PackageUrl, UriKind.Absolute, out Uri? url) ||
            (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps))
            throw new InvalidDataException("Некорректный URL пакета обновления: " + manifest.PackageUrl);

        if (manifest.Size <= 0)
            throw new InvalidDataException("Некорректный размер пакета обновления.");

        if (manifest.Sha256 is not { Length: 64 } sha || !sha.All(Uri.IsHexDigit))
            throw new InvalidDataException("Некорректный SHA-256 пакета обновления.");
    }
}
