/*
 * Checks for a newer launcher and, when one exists, prepares and starts an external updater to
 * swap it in. TryStartAsync fetches release metadata from the configured address with one fallback mirror.
 * EnsureUpdaterAsync then makes sure the updater executable on disk matches its own manifest, and
 * the new launcher package is downloaded into the base directory. Finally the updater is started
 * with this process's ID. The method returns false when no update is available and true once the
 * updater is started. Expected failures become a LauncherOperationException with
 * UpdateCheckFailed, while cancellation passes through unchanged.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using Launcher.Core;
using Launcher.Network;
using Launcher.SelfUpdate;

namespace Launcher.UI.Services;

public static class LauncherSelfUpdateService
{
    private const string LauncherFileName = "Welrirel.exe";
    private const string UpdaterFileName = "WelrirelUpdater.exe";
    /// <summary>
    /// Each root is suffixed with a release version and a slash to form package roots. The first
    /// root also serves as the primary address for the updater's update.json.
    /// </summary>
    private static readonly string[] UpdaterMirrors =
    [
        "https://download.launcher.example/launcher/updater/",
        "https://mirror.launcher.example/launcher/updater/",
        "https://mirror3.launcher.example/launcher/updater/"
    ];

    public static async Task<bool> TryStartAsync(
        LauncherConfig config,
        Action<LauncherStatus> applyStatus,
        CancellationToken cancellationToken = default)
    {
        const string mirrorCheckRoot = "https://mirror.launcher.example/";
        LauncherUpdateCheckResult check;
        try
        {
            check = await ReleaseMetadataFallback.FetchAsync(
                config.LauncherUpdateManifestUrl,
                [mirrorCheckRoot],
                "launcher.json",
                (url, token) => LauncherUpdateClient.CheckAsync(config.LauncherVersion, url, token),
                cancellationToken);
        }
        catch (Exception exception) when (
            exception is not OperationCanceledException &&
            (exception is HttpRequestException or TimeoutException or IOException or UnauthorizedAccessException
             || exception is System.Text.Json.JsonException or InvalidDataException or ArgumentException))
        {
            // Network, file and parse failures of the check are wrapped with an empty message. The
            // when filter lets OperationCanceledException propagate as it is.
            throw new LauncherOperationException(LauncherError.UpdateCheckFailed, string.Empty, exception);
        }

        if (!check.IsUpdateAvailable)
        {
            return false;
        }

        if (check.Decision.LatestVersion is not null)
        {
            applyStatus(new LauncherStatus(
                LauncherState.Updating,
                $"Загружаем новый лаунчер {check.Decision.LatestVersion}"));
        }

        string updaterPath = Path.Combine(AppContext.BaseDirectory, UpdaterFileName);
        try
        {
            await EnsureUpdaterAsync(AppContext.BaseDirectory, updaterPath, applyStatus, cancellationToken);
        }
        catch (Exception exception) when (
            exception is not OperationCanceledException &&
            (exception is HttpRequestException or TimeoutException or IOException or UnauthorizedAccessException
             || exception is InvalidDataException or System.Text.Json.JsonException or ArgumentException))
        {
            // The failure goes to a temp log before wrapping, because the wrapper itself carries
            // an empty message.
            TryWriteFailureLog(exception);
            throw new LauncherOperationException(LauncherError.UpdateCheckFailed, string.Empty, exception);
        }

        try
        {
            LauncherUpdateManifest manifest = check.Decision.Manifest;
            // For version 1.2.3 each mirror root becomes root plus "1.2.3/", giving three package
            // roots in mirror order.
            string[] packageRoots = UpdaterMirrors.Select(root => root + check.Decision.LatestVersion + "/").ToArray();
            applyStatus(new LauncherStatus(LauncherState.Updating, $"Загрузка лаунчера {check.Decision.LatestVersion}..."));
            await LauncherUpdateClient.DownloadPackageAsync(
                manifest,
                AppContext.BaseDirectory,
                packageRoots,
                value => applyStatus(new LauncherStatus(
                    LauncherState.Updating,
                    $"Загрузка лаунчера {check.Decision.LatestVersion}...",
                    value.Percent,
                    value.DownloadedBytes,
                    value.TotalBytes,
                    null)),
                cancellationToken);
            // The manifest's entry executable is resolved against the base directory and must
            // exist after the download before the updater is started.
            string launcherPath = Path.Combine(AppContext.BaseDirectory, manifest.EntryExecutable);
            if (!File.Exists(launcherPath))
            {
                throw new FileNotFoundException("В скачанном пакете отсутствует новый лаунчер.", launcherPath);
            }

            applyStatus(new LauncherStatus(LauncherState.Applying, "Обновление лаунчера найдено, выполняем перезапуск."));

            // The updater receives this process ID, "--restart", the new launcher path and the
            // manifest hash. The returned Process is neither kept nor awaited, so true means only
            // that the start call returned.
            Process.Start(new ProcessStartInfo
            {
                FileName = updaterPath,
                ArgumentList = { Environment.ProcessId.ToString(), "--restart", launcherPath, manifest.Sha256 },
                WorkingDirectory = AppContext.BaseDirectory,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            return true;
        }
        catch (LauncherOperationException exception) when (exception.Error == LauncherError.UpdateCanceled)
        {
            // A LauncherOperationException already marked UpdateCanceled is rethrown unchanged
            // rather than relabelled as a failed check.
            throw;
        }
        catch (Exception exception) when (
            exception is not OperationCanceledException &&
            (exception is HttpRequestException or TimeoutException or IOException or UnauthorizedAccessException
             or InvalidDataException or FileNotFoundException or System.Text.Json.JsonException))
        {
            TryWriteFailureLog(exception);
            throw new LauncherOperationException(LauncherError.UpdateCheckFailed, string.Empty, exception);
        }
    }

    /// <summary>
    /// Makes sure the updater on disk matches the manifest published next to it, and downloads it
    /// only when the file is missing or differs.
    /// </summary>
    private static async Task EnsureUpdaterAsync(
        string launcherDirectory,
        string updaterPath,
        Action<LauncherStatus> applyStatus,
        CancellationToken token)
    {
        (LauncherUpdateManifest manifest, string[] mirrors) = await ReleaseMetadataFallback.FetchAsync(
            UpdaterMirrors[0] + "update.json",
            UpdaterMirrors,
            "update.json",
            async (url, cancellationToken) =>
            {
                // "0.0.0" is passed as the current version; only the returned manifest and version
                // are used afterwards.
                LauncherUpdateCheckResult check = await LauncherUpdateClient.CheckAsync("0.0.0", url, cancellationToken);
                string[] roots = UpdaterMirrors.Select(root => root + check.Decision.LatestVersion + "/").ToArray();
                // The manifest must name the updater as its entry executable, and its package URL
                // must equal one mirror root plus version plus updater name, compared ordinally.
                // For example, root plus "1.2.3/" plus the updater file name.
                if (!string.Equals(check.Decision.Manifest.EntryExecutable, UpdaterFileName, StringComparison.Ordinal)
                    || !roots.Any(root => string.Equals(
                        root + UpdaterFileName,
                        check.Decision.Manifest.PackageUrl,
                        StringComparison.Ordinal)))
                {
                    throw new InvalidDataException("Манифест обновлятора указывает на неожиданный файл.");
                }

                return (check.Decision.Manifest, roots);
            },
            token);

        if (File.Exists(updaterPath))
        {
            // A reparse point at the updater path is refused outright instead of being opened and
            // hashed.
            if ((File.GetAttributes(updaterPath) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("WelrirelUpdater.exe является reparse point.");
            }

            await using FileStream existing = File.OpenRead(updaterPath);
            // Length is compared first, so a file of the wrong size is rejected without hashing.
            // The hex digest is then compared to the manifest value ignoring case.
            bool matches = existing.Length == manifest.Size
                && Convert.ToHexString(await SHA256.HashDataAsync(existing, token))
                    .Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase);
            if (matches)
            {
                return;
            }
        }

        applyStatus(new LauncherStatus(LauncherState.Updating, "Скачиваем обновлятор лаунчера..."));
        // Reached when the file is missing or differs. It is fetched through the validated version
        // roots and checked against the manifest size and hash.
        await VerifiedFileDownloader.DownloadAndReplaceAsync(
            launcherDirectory,
            UpdaterFileName,
            manifest.Size,
            manifest.Sha256,
            mirrors,
            null,
            token);
    }

    /// <summary>
    /// Overwrites one log in a temp subfolder with a round-trip local timestamp and the full
    /// exception text. Any error while logging is swallowed.
    /// </summary>
    private static void TryWriteFailureLog(Exception exception)
    {
        try
        {
            string directory = Path.Combine(Path.GetTempPath(), "WelrirelLauncher");
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, "selfupdate-error.log");
            File.WriteAllText(path, DateTime.Now.ToString("O") + Environment.NewLine + exception);
        }
        catch
        {
            // Диагностика не должна маскировать исходную ошибку обновления.
        }
    }
}
