/*
 * The launcher's configuration as read from launcher.json. LauncherConfigLoader.LoadJson reads it
 * with case-insensitive property names, resolves ClientRoot and GameClientRoot against the base
 * directory (a blank ClientRoot stays blank) and turns a blank GameClientRoot into ClientRoot.
 */
using System.Text.Json;

namespace Launcher.Core;

/// <summary>
/// Every property is init-only with a non-null default, and LoadJson returns a new instance instead
/// of changing the one it deserialized.
/// </summary>
public sealed class LauncherConfig
{
    public string ClientRoot { get; init; } = string.Empty;
    public string GameClientRoot { get; init; } = string.Empty;
    public string GameExecutable { get; init; } = string.Empty;
    public string GameArguments { get; init; } = string.Empty;
    public string VersionUrl { get; init; } = string.Empty;
    public string ManifestUrl { get; init; } = string.Empty;
    public string PckManifestUrl { get; init; } = string.Empty;
    public IReadOnlyList<string> Mirrors { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ReleaseMetadataMirrors { get; init; } = Array.Empty<string>();
    public string InstallManifestUrl { get; init; } = string.Empty;
    public string InstallManifestSha256 { get; init; } = string.Empty;
    public IReadOnlyList<string> InstallMirrorRoots { get; init; } = Array.Empty<string>();
    public string GuildIconsManifestUrl { get; init; } = string.Empty;
    public string AdmissionStatusUrl { get; init; } = string.Empty;
    public string LauncherUpdateManifestUrl { get; init; } = string.Empty;
    public string LauncherVersion { get; init; } = string.Empty;
}

public static class LauncherConfigLoader
{
    /// <summary>
    /// One options instance is shared by every call, which lets System.Text.Json reuse its cached
    /// metadata for LauncherConfig.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// When the JSON is the literal null, this throws InvalidDataException; malformed JSON fails
    /// inside JsonSerializer.Deserialize with that method's own exception.
    /// </summary>
    public static LauncherConfig LoadJson(string json, string baseDirectory)
    {
        LauncherConfig config = JsonSerializer.Deserialize<LauncherConfig>(json, Options)
            ?? throw new InvalidDataException("Конфигурация лаунчера пуста.");
        // Path.GetFullPath with a base keeps an absolute path as given and anchors a relative one
        // at the base, so "client" under base "C:\Launcher" becomes "C:\Launcher\client".
        string clientRoot = string.IsNullOrWhiteSpace(config.ClientRoot)
            ? string.Empty
            : Path.GetFullPath(config.ClientRoot, baseDirectory);
        // An explicit JSON null for a property replaces its default with null, so each ?? puts
        // back an empty string or empty list and callers need no null checks. A blank
        // GameClientRoot copies clientRoot, so when both are blank both stay empty.
        return new LauncherConfig
        {
            ClientRoot = clientRoot,
            GameClientRoot = string.IsNullOrWhiteSpace(config.GameClientRoot)
                ? clientRoot
                : Path.GetFullPath(config.GameClientRoot, baseDirectory),
            GameExecutable = config.GameExecutable ?? string.Empty,
            GameArguments = config.GameArguments ?? string.Empty,
            VersionUrl = config.VersionUrl ?? string.Empty,
            ManifestUrl = config.ManifestUrl ?? string.Empty,
            PckManifestUrl = config.PckManifestUrl ?? string.Empty,
            Mirrors = config.Mirrors ?? Array.Empty<string>(),
            ReleaseMetadataMirrors = config.ReleaseMetadataMirrors ?? Array.Empty<string>(),
            InstallManifestUrl = config.InstallManifestUrl ?? string.Empty,
            InstallManifestSha256 = config.InstallManifestSha256 ?? string.Empty,
            InstallMirrorRoots = config.InstallMirrorRoots ?? Array.Empty<string>(),
            GuildIconsManifestUrl = config.GuildIconsManifestUrl ?? string.Empty,
            AdmissionStatusUrl = config.AdmissionStatusUrl ?? string.Empty,
            LauncherUpdateManifestUrl = config.LauncherUpdateManifestUrl ?? string.Empty,
            LauncherVersion = config.LauncherVersion ?? string.Empty
        };
    }
}
