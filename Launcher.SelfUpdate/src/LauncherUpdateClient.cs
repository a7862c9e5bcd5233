/*
 * Fetches the launcher update manifest and downloads the package it names. CheckAsync reads the
 * manifest JSON from a URL and hands it to LauncherUpdatePlanner; DownloadPackageAsync fetches the
 * entry executable from the package roots through VerifiedFileDownloader, which checks its size
 * and SHA-256 before it replaces the file.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Launcher.Network;

namespace Launcher.SelfUpdate;

public sealed record LauncherUpdateCheckResult(LauncherUpdateDecision Decision)
{
    public bool IsUpdateAvailable => Decision.IsUpdateAvailable;
}

public static class LauncherUpdateClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public static async Task<LauncherUpdateCheckResult> CheckAsync(
        string currentVersion, string url, CancellationToken cancellationToken = default)
    {
        LauncherUpdateManifest manifest =
            await Http.GetFromJsonAsync<LauncherUpdateManifest>(url, Options, cancellationToken)
            ?? throw new InvalidDataException("Манифест обновления лаунчера пуст.");
        return new LauncherUpdateCheckResult(LauncherUpdatePlanner.Evaluate(currentVersion, manifest));
    }

    public static async Task<LauncherUpdatePackageResult> DownloadPackageAsync(
        LauncherUpdateManifest manifest,
        string directory,
        IReadOnlyList<string> packageRoots,
        Action<FileDownloadProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        LauncherUpdateManifestLoader.Validate(manifest);
        FileDownloadResult result = await VerifiedFileDownloader.DownloadAndReplaceAsync(
            directory,
            manifest.EntryExecutable,
            manifest.Size,
            manifest.Sha256,
            packageRoots,
            progress is null ? null : new Progress<FileDownloadProgress>(progress),
            cancellationToken);
        return new LauncherUpdatePackageResult(
            result.TargetPath,
            result.Bytes,
            result.Sha256,
            new Uri(new Uri(result.Mirror.TrimEnd('/') + "/"), manifest.EntryExecutable.Replace('\\', '/')));
    }
}
