/*
 * Downloads one file from a list of HTTP/HTTPS mirrors into a ".part" file next to the target,
 * checks its size and SHA-256, and then moves it over the target. DownloadAndReplaceAsync runs the
 * mirror loop: up to three attempts per mirror, growing pauses between attempts, and waits for
 * mirror cooldowns. DownloadOrResumeToTempAsync runs one HTTP attempt and resumes from whatever
 * the ".part" file already holds. FileMatchesAsync hashes a finished file, and BuildDownloadUri
 * maps each mirror and relative path to a URL. One shared HttpClient and a per-attempt linked
 * token source, which acts as an idle timer, tie the network calls together.
 */
using System.Buffers;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Launcher.Network;

public static class VerifiedFileDownloader
{
    /// <summary>
    /// One client serves every call. Its own timeout is turned off, because stalls are caught by
    /// the per-read idle timer.
    /// </summary>
    private static readonly HttpClient HttpClient = CreateHttpClient();
    /// <summary>
    /// This is not a limit on the whole download. It is the longest wait allowed for response
    /// headers or for any single read, and it is re-armed before each one.
    /// </summary>
    private static readonly TimeSpan NetworkIdleTimeout = TimeSpan.FromSeconds(15);

    public static async Task<FileDownloadResult> DownloadAndReplaceAsync(
        string clientRoot, string relativePath, long expectedSize,
        string expectedSha256, IReadOnlyList<string> mirrors,
        IProgress<FileDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default,
        MirrorCooldown? cooldown = null)
    {
        if (mirrors.Count == 0)
        {
            throw new ArgumentException("Нужно указать минимум одно зеркало.", nameof(mirrors));
        }

        // The temporary file sits beside the target, so a partial download survives between calls
        // and later calls can resume it.
        var targetPath = LocalPathGuard.ResolveWithinRoot(clientRoot, relativePath);
        var tempPath = targetPath + ".part";
        // The ".part" file is written beside the target, so its folder must exist first.
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        if (expectedSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(expectedSize), "SHA-256 нужен только для файлов больше 0 байт.");
        }

        // Bad hex throws FormatException here. A value that decodes to anything but 32 bytes is
        // rejected just below.
        var expectedHash = Convert.FromHexString(expectedSha256);
        if (expectedHash.Length != SHA256.HashSizeInBytes)
        {
            throw new FormatException("Некорректный SHA-256 manifest.");
        }

        var activeCooldown = cooldown ?? MirrorCooldown.Shared;
        // ToArray builds every URL at once, so one bad mirror URL or bad relative path throws
        // InvalidDataException before any download starts.
        var available = mirrors
            .Where(static mirror => !string.IsNullOrWhiteSpace(mirror))
            .Select(mirror => new { Mirror = mirror, Uri = BuildDownloadUri(mirror, relativePath) })
            .ToArray();
        if (available.Length == 0)
        {
            throw new FileNotFoundException("Файл отсутствует на всех доступных зеркалах.", relativePath);
        }

        // Holds the mirrors that are finished for this call: those that returned 404, hit a
        // non-temporary error, or used up three attempts. The loop ends when every mirror is in
        // this set.
        var missing = new HashSet<string>(StringComparer.Ordinal);
        var temporaryErrors = new List<Exception>();
        // Attempts each mirror has used, kept across cooldown waits, so three attempts in all
        // finish a mirror.
        var attemptsUsed = new Dictionary<string, int>(StringComparer.Ordinal);
        var totalAttempts = 0;
        // Starts as the first mirror, so the first report for that mirror has no PreviousMirror.
        var previousMirror = available[0].Mirror;
        while (missing.Count < available.Length)
        {
            var ready = available
                .Where(source => !missing.Contains(source.Mirror))
                .Select(source => new { Source = source, RetryAfter = activeCooldown.Remaining(source.Uri) })
                .ToArray();
            var availableNow = ready.Where(entry => entry.RetryAfter <= TimeSpan.Zero)
                .Select(entry => entry.Source)
                .ToArray();
            // Every mirror still in play is on cooldown. Instead of failing, the code reports the
            // shortest remaining wait, with an empty mirror name, and sleeps that long. For
            // example, cooldowns of 40 s and 12 s give a 12 s wait.
            if (availableNow.Length == 0)
            {
                var delay = ready.Min(entry => entry.RetryAfter);
                progress?.Report(new FileDownloadProgress(
                    relativePath, 0, expectedSize, string.Empty, totalAttempts + 1)
                {
                    PreviousMirror = previousMirror,
                    CooldownDelay = delay
                });
                await Task.Delay(delay, cancellationToken);
                continue;
            }

            foreach (var source in availableNow)
            {
                cancellationToken.ThrowIfCancellationRequested();
                for (var attempt = attemptsUsed.GetValueOrDefault(source.Mirror) + 1; attempt <= 3; attempt++)
                {
                    totalAttempts++;
                    // Each attempt gets a fresh linked source. The idle timer cancels only this
                    // attempt, while the caller's token still cancels everything.
                    using var networkTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    // The token is taken before the attempt starts, so the catch block can tell an
                    // idle timeout apart from a cancel by the caller.
                    var networkTimeoutToken = networkTimeout.Token;
                    try
                    {
                        progress?.Report(new FileDownloadProgress(relativePath, 0, expectedSize, source.Mirror, totalAttempts)
                        {
                            PreviousMirror = previousMirror != source.Mirror ? previousMirror : null
                        });
                        await DownloadOrResumeToTempAsync(
                            source.Uri, source.Mirror, relativePath, tempPath,
                            expectedSize, expectedHash, totalAttempts,
                            progress, previousMirror, networkTimeout,
                            cancellationToken);
                        // The target is replaced only after DownloadOrResumeToTempAsync has
                        // checked both size and hash.
                        File.Move(tempPath, targetPath, overwrite: true);
                        activeCooldown.RecordSuccess(source.Uri);
                        return new FileDownloadResult(relativePath, targetPath, source.Mirror, expectedSize, expectedSha256);
                    }
                    catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
                    {
                        missing.Add(source.Mirror);
                        temporaryErrors.Add(exception);
                        break;
                    }
                    catch (Exception exception)
                    {
                        // Only a cancel by the caller leaves the method. A cancel caused by the
                        // idle timer is turned into a TimeoutException below.
                        if (exception is OperationCanceledException && cancellationToken.IsCancellationRequested)
                        {
                            throw;
                        }
                        if (networkTimeoutToken.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
                        {
                            exception = new TimeoutException(
                                $"Скачивание зависло: данные не поступали дольше {NetworkIdleTimeout.TotalSeconds:0} секунд.",
                                exception);
                        }

                        // TemporaryServerException derives from IOException, so 429 and 5xx
                        // replies count as temporary. InvalidDataException does not, so a bad
                        // Content-Range, a wrong length or a hash mismatch drops the mirror at
                        // once.
                        var isTemporary = exception is HttpRequestException or IOException or TimeoutException;
                        TimeSpan? retryDelay = null;
                        // Timeouts and other temporary errors hand the mirror to the cooldown only
                        // on the third attempt. A server error does so on any attempt, using
                        // Retry-After or 30 seconds.
                        if (exception is TimeoutException && attempt == 3)
                        {
                            retryDelay = activeCooldown.RecordFailure(source.Uri);
                        }
                        else if (exception is TemporaryServerException serverException)
                        {
                            retryDelay = serverException.RetryAt is { } retryAt
                                ? retryAt - DateTimeOffset.UtcNow
                                : MirrorCooldown.FullFailureCooldown;
                            activeCooldown.RecordFailure(source.Uri, serverException);
                        }
                        else if (isTemporary && attempt == 3)
                        {
                            retryDelay = activeCooldown.RecordFailure(source.Uri, exception);
                        }

                        previousMirror = source.Mirror;
                        temporaryErrors.Add(exception);
                        // When there is a positive delay before the third attempt, the mirror is
                        // not marked missing. It stays eligible and comes back through the outer
                        // loop's cooldown wait with its next attempt. A Retry-After time already
                        // in the past gives a delay of zero or less, so the normal retry rules
                        // apply instead.
                        if (retryDelay is { } delay && delay > TimeSpan.Zero && attempt < 3)
                        {
                            attemptsUsed[source.Mirror] = attempt;
                            break;
                        }
                        if (attempt == 3 || !isTemporary)
                        {
                            missing.Add(source.Mirror);
                            break;
                        }

                        progress?.Report(new FileDownloadProgress(
                            relativePath, 0, expectedSize, source.Mirror, totalAttempts)
                        {
                            PreviousMirror = previousMirror,
                            CooldownDelay = TimeSpan.FromSeconds(2 * attempt)
                        });
                        // The pauses between attempts on one mirror are 2 s after the first and 4
                        // s after the second.
                        await Task.Delay(TimeSpan.FromSeconds(2 * attempt), cancellationToken);
                    }
                }
            }
        }

        // This is reached only when every mirror is marked missing. It carries every error
        // collected across mirrors, 404s included.
        throw new AggregateException(
            "Не удалось скачать файл с доступных зеркал.",
            temporaryErrors);
    }

    private static async Task DownloadOrResumeToTempAsync(
        Uri uri, string mirror, string relativePath, string tempPath,
        long expectedSize, byte[] expectedHash, int attempt,
        IProgress<FileDownloadProgress>? progress, string previousMirror,
        CancellationTokenSource networkTimeout, CancellationToken cancellationToken)
    {
        // An existing ".part" file from an earlier call or attempt sets where the download
        // resumes.
        var resumeOffset = File.Exists(tempPath) ? new FileInfo(tempPath).Length : 0L;
        if (resumeOffset > expectedSize)
        {
            TryDelete(tempPath);
            resumeOffset = 0;
        }
        // A full-size leftover is checked by hash instead of being downloaded again. After a hash
        // mismatch on another mirror, the bad file ends up here and is deleted.
        if (resumeOffset == expectedSize && resumeOffset > 0)
        {
            if (await FileMatchesAsync(tempPath, expectedSize, expectedHash, cancellationToken))
            {
                progress?.Report(new FileDownloadProgress(
                    relativePath, expectedSize, expectedSize, mirror, attempt));
                return;
            }

            TryDelete(tempPath);
            resumeOffset = 0;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        if (resumeOffset > 0)
        {
            // The open-ended range asks for everything from resumeOffset to the end of the file.
            request.Headers.Range = new RangeHeaderValue(resumeOffset, null);
        }

        // The idle timer covers only the wait for headers. It is turned off right after, so the
        // time spent handling the response does not count.
        networkTimeout.CancelAfter(NetworkIdleTimeout);
        using var response = await HttpClient.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, networkTimeout.Token);
        networkTimeout.CancelAfter(Timeout.InfiniteTimeSpan);

        if (response.StatusCode == HttpStatusCode.TooManyRequests ||
            (int)response.StatusCode is >= 500 and <= 599)
        {
            var retryAfter = response.Headers.RetryAfter;
            DateTimeOffset? retryAt = retryAfter?.Date;
            if (retryAfter?.Delta is { } delta)
            {
                // A delta in seconds is turned into an absolute time. The value is capped at
                // int.MaxValue seconds before it is added.
                retryAt = DateTimeOffset.UtcNow.AddSeconds(Math.Min(delta.TotalSeconds, int.MaxValue));
            }

            throw new TemporaryServerException(response.StatusCode, retryAt);
        }

        bool resume;
        long initialBytes;
        // A resume is accepted only if the server confirms a byte range that starts exactly at
        // resumeOffset. Otherwise appending would join bytes at the wrong place.
        if (resumeOffset > 0 && response.StatusCode == HttpStatusCode.PartialContent)
        {
            var range = response.Content.Headers.ContentRange;
            if (range is null ||
                !string.Equals(range.Unit, "bytes", StringComparison.OrdinalIgnoreCase) ||
                range.From != resumeOffset)
            {
                throw new InvalidDataException("Сервер вернул некорректный Content-Range.");
            }

            resume = true;
            initialBytes = resumeOffset;
        }
        else if (response.StatusCode == HttpStatusCode.OK)
        {
            resume = false;
            initialBytes = 0;
            if (resumeOffset > 0)
            {
                TryDelete(tempPath);
            }
        }
        else
        {
            // For any other status, failure codes such as 404 or 416 throw HttpRequestException
            // carrying the status code. Success codes other than 200 and 206 fall through to
            // InvalidDataException.
            response.EnsureSuccessStatusCode();
            throw new InvalidDataException($"Неожиданный HTTP-ответ: {(int)response.StatusCode}.");
        }

        response.EnsureSuccessStatusCode();
        // This is the number of bytes still needed. For example, a 1000-byte file resumed at 400
        // must get exactly 600. A response without Content-Length skips this check and relies on
        // the counting done during the read loop.
        var expectedNetworkBytes = expectedSize - initialBytes;
        if (response.Content.Headers.ContentLength is { } contentLength &&
            contentLength != expectedNetworkBytes)
        {
            throw new InvalidDataException(
                $"Сервер вернул неверный размер блока. " +
                $"Ожидалось {expectedNetworkBytes}, получено {contentLength}.");
        }

        progress?.Report(new FileDownloadProgress(
            relativePath, initialBytes, expectedSize, mirror, attempt)
        {
            PreviousMirror = previousMirror != mirror ? previousMirror : null
        });

        await using var content = await response.Content.ReadAsStreamAsync(cancellationToken);
        // Append keeps the verified prefix on a resume, and Create truncates for a fresh download.
        await using (var file = new FileStream(
            tempPath, resume ? FileMode.Append : FileMode.Create,
            FileAccess.Write, FileShare.None, 1024 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous))
        {
            var buffer = ArrayPool<byte>.Shared.Rent(1024 * 1024);
            var totalBytes = initialBytes;
            try
            {
                while (true)
                {
                    // The idle timer is re-armed around each read, so a slow but steady download
                    // never times out. Disk writes use only the caller's token.
                    networkTimeout.CancelAfter(NetworkIdleTimeout);
                    var read = await content.ReadAsync(buffer.AsMemory(), networkTimeout.Token);
                    networkTimeout.CancelAfter(Timeout.InfiniteTimeSpan);
                    if (read == 0)
                    {
                        break;
                    }

                    totalBytes += read;
                    // The check runs before the write, so the ".part" file never grows past the
                    // expected size.
                    if (totalBytes > expectedSize)
                    {
                        throw new InvalidDataException("Загруженный файл больше ожидаемого размера.");
                    }

                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    progress?.Report(new FileDownloadProgress(
                        relativePath, totalBytes, expectedSize, mirror, attempt)
                    {
                        NetworkBytesRead = read
                    });
                }
                await file.FlushAsync(cancellationToken);
            }
            finally
            {
                // The pooled buffer is cleared before it is returned, so the file's bytes do not
                // stay behind for the next user of the pool.
                CryptographicOperations.ZeroMemory(buffer.AsSpan());
                ArrayPool<byte>.Shared.Return(buffer);
            }

            // A stream that ends early throws IOException, which counts as temporary. The next
            // attempt then resumes from the bytes already written.
            if (totalBytes != expectedSize)
            {
                throw new IOException(
                    $"Загрузка прервана. " +
                    $"Получено {totalBytes} из {expectedSize} байт.");
            }

            // The write handle was opened with FileShare.None, so it must be closed before
            // FileMatchesAsync can open the file for reading.
            await file.DisposeAsync();
            if (!await FileMatchesAsync(tempPath, expectedSize, expectedHash, cancellationToken))
            {
                throw new InvalidDataException("SHA-256 загруженного файла не совпадает с manifest.");
            }
        }
    }

    private static async Task<bool> FileMatchesAsync(
        string path, long expectedSize, byte[] expectedHash,
        CancellationToken cancellationToken)
    {
        var info = new FileInfo(path);
        // Checking the length first avoids hashing a file that cannot match.
        if (!info.Exists || info.Length != expectedSize)
        {
            return false;
        }

        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read,
            1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = ArrayPool<byte>.Shared.Rent(1024 * 1024);
        try
        {
            while (true)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(), cancellationToken);
                if (read == 0)
                {
                    break;
                }
                hasher.AppendData(buffer, 0, read);
            }
            var actualHash = hasher.GetHashAndReset();
            try
            {
                // The comparison takes the same time whatever the contents, and the computed hash
                // is cleared afterwards.
                return CryptographicOperations.FixedTimeEquals(actualHash, expectedHash);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(actualHash);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(buffer.AsSpan());
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Rejects mirrors that are not absolute http or https URLs, and paths that are empty or
    /// contain "." or ".." segments.
    /// </summary>
    internal static Uri BuildDownloadUri(string mirror, string relativePath)
    {
        if (!Uri.TryCreate(mirror, UriKind.Absolute, out var baseUri))
        {
            throw new InvalidDataException("Некорректный URL зеркала: " + mirror);
        }
        if (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidDataException("Разрешены только HTTP/HTTPS зеркала.");
        }

        var baseDirectory = new Uri(
            baseUri.AbsoluteUri.EndsWith("/", StringComparison.Ordinal)
                ? baseUri.AbsoluteUri
                : baseUri.AbsoluteUri + "/");
        var parts = relativePath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || parts.Any(static part => part == "." || part == ".."))
        {
            throw new InvalidDataException("Некорректный путь файла для URL.");
        }

        // Each segment is escaped on its own, so spaces and reserved characters cannot change the
        // URL structure.
        var encodedPath = string.Join("/", parts.Select(Uri.EscapeDataString));
        return new Uri(baseDirectory, encodedPath);
    }

    /// <summary>
    /// Any failure to delete is ignored. A leftover file is still replaced later, because a fresh
    /// download opens it with FileMode.Create.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    private static HttpClient CreateHttpClient()
    {
        var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("PerfectWorldLauncher/0.1");
        return client;
    }

    /// <summary>
    /// Holds the retry time from Retry-After as an absolute time, or null if the header was
    /// missing. Deriving from IOException makes the mirror loop treat it as temporary.
    /// </summary>
    internal sealed class TemporaryServerException(
        HttpStatusCode statusCode, DateTimeOffset? retryAt)
        : IOException($"Временная ошибка сервера: HTTP {(int)statusCode}.")
    {
        public DateTimeOffset? RetryAt { get; } = retryAt;
    }
}
