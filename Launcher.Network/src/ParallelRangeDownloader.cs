/*
 * Downloads one large file as chunks fetched with HTTP Range requests, several at once. Each chunk
 * is kept as a ".part" file in CacheDirectory, so an interrupted download resumes from the parts
 * and bytes already there. A chunk starts on a mirror chosen by its index and moves to the next
 * mirror when one fails, with the initial mirrors first and the fallback list after them; a
 * temporary failure pauses the mirror through MirrorCooldown. The parts are then joined into the
 * target plus ".download" while Assembly progress is reported, checked by size and SHA-256, and
 * moved over the target; the cache is removed. A wrong hash removes the joined file and the parts
 * and throws InvalidDataException.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Launcher.Network;

public static class ParallelRangeDownloader
{
    private const int ParallelChunks = 4;
    private const int RoundsPerChunk = 3;
    private static readonly TimeSpan NetworkIdleTimeout = TimeSpan.FromSeconds(15);
    private static readonly HttpClient HttpClient = new() { Timeout = Timeout.InfiniteTimeSpan };

    public static string CacheDirectory(string root, string relativePath, string sha256) =>
        LocalPathGuard.ResolveWithinRoot(root, relativePath) + "." + sha256.ToLowerInvariant()[..Math.Min(16, sha256.Length)] + ".ranges";

    public static async Task<FileDownloadResult> DownloadAsync(
        string root,
        string relativePath,
        long size,
        string sha256,
        IReadOnlyList<string> initialMirrors,
        IProgress<FileDownloadProgress>? progress,
        CancellationToken token,
        int chunkSize = 32 * 1024 * 1024,
        IReadOnlyList<string>? mirrors = null,
        bool retainedOnly = false)
    {
        if (size <= 0 || chunkSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(size));
        byte[] expectedHash = Convert.FromHexString(sha256);
        string targetPath = LocalPathGuard.ResolveWithinRoot(root, relativePath);
        // A retained-only list is tried after the initial mirrors; a full list holds them already,
        // so either way each mirror appears once, initial ones first.
        string[] fallback = (mirrors ?? Array.Empty<string>())
            .Where(mirror => retainedOnly || !initialMirrors.Contains(mirror))
            .ToArray();
        string[] initial = initialMirrors.Where(mirror => !string.IsNullOrWhiteSpace(mirror)).ToArray();
        if (initial.Length + fallback.Length == 0)
            throw new ArgumentException("Нужно указать минимум одно зеркало.", nameof(initialMirrors));

        string cache = CacheDirectory(root, relativePath, sha256);
        Directory.CreateDirectory(cache);
        int chunks = (int)((size + chunkSize - 1) / chunkSize);
        long done = Enumerable.Range(0, chunks).Sum(index => PartLength(cache, index, ChunkLength(index)));
        var gate = new object();
        var cooldown = MirrorCooldown.Shared;
        string lastMirror = initial.Length > 0 ? initial[0] : fallback[0];

        void Report(string mirror, int read, int attempt)
        {
            lock (gate)
            {
                done += read;
                lastMirror = mirror;
                progress?.Report(new FileDownloadProgress(relativePath, done, size, mirror, attempt) { NetworkBytesRead = read });
            }
        }

        long ChunkLength(int index) => Math.Min(chunkSize, size - (long)index * chunkSize);

        await Parallel.ForEachAsync(
            Enumerable.Range(0, chunks),
            new ParallelOptions { MaxDegreeOfParallelism = ParallelChunks, CancellationToken = token },
            async (index, cancellationToken) =>
            {
                string[] order = [.. Rotate(initial, index), .. fallback];
                var errors = new List<Exception>();
                for (int round = 1; round <= RoundsPerChunk; round++)
                {
                    foreach (string mirror in order)
                    {
                        if (PartLength(cache, index, ChunkLength(index)) == ChunkLength(index))
                            return;
                        Uri uri = VerifiedFileDownloader.BuildDownloadUri(mirror, relativePath);
                        if (cooldown.Remaining(uri) > TimeSpan.Zero)
                            continue;
                        try
                        {
                            await FetchChunkAsync(uri, PartPath(cache, index), (long)index * chunkSize, ChunkLength(index), size,
                                read => Report(mirror, read, round), cancellationToken);
                            cooldown.RecordSuccess(uri);
                            return;
                        }
                        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
                        {
                            errors.Add(exception);
                            if (exception is IOException or TimeoutException ||
                                exception is HttpRequestException { StatusCode: null or >= HttpStatusCode.InternalServerError or HttpStatusCode.TooManyRequests })
                                cooldown.RecordFailure(uri, exception);
                        }
                    }

                    // Every mirror failed or is paused: wait for the first one to come back.
                    TimeSpan wait = order.Select(mirror => cooldown.Remaining(VerifiedFileDownloader.BuildDownloadUri(mirror, relativePath))).Min();
                    if (round < RoundsPerChunk)
                        await Task.Delay(wait > TimeSpan.Zero ? wait : TimeSpan.FromSeconds(round), cancellationToken);
                }

                throw new AggregateException("Не удалось скачать часть файла с доступных зеркал.", errors);
            });

        string assembly = targetPath + ".download";
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        bool matches;
        using (var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
            await using (var output = new FileStream(assembly, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.Asynchronous))
            {
                long written = 0;
                for (int index = 0; index < chunks; index++)
                {
                    byte[] data = await File.ReadAllBytesAsync(PartPath(cache, index), token);
                    hasher.AppendData(data);
                    await output.WriteAsync(data, token);
                    written += data.Length;
                    progress?.Report(new FileDownloadProgress(relativePath, size, size, lastMirror, 0)
                    {
                        Assembly = new ArchiveAssemblyProgress(written, false)
                    });
                }

                matches = written == size;
            }

            matches = matches && CryptographicOperations.FixedTimeEquals(hasher.GetHashAndReset(), expectedHash);
        }

        if (!matches)
        {
            File.Delete(assembly);
            Directory.Delete(cache, true);
            throw new InvalidDataException("SHA-256 загруженного файла не совпадает с manifest.");
        }

        File.Move(assembly, targetPath, overwrite: true);
        Directory.Delete(cache, true);
        return new FileDownloadResult(relativePath, targetPath, lastMirror, size, sha256);
    }

    /// <summary>
    /// Appends the missing tail of one chunk to its part file. The server must answer 206 with a
    /// Content-Range that starts where the part ends.
    /// </summary>
    private static async Task FetchChunkAsync(
        Uri uri, string partPath, long chunkStart, long chunkLength, long fileSize,
        Action<int> reportRead, CancellationToken cancellationToken)
    {
        long have = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;
        long from = chunkStart + have;
        long to = chunkStart + chunkLength - 1;
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Range = new RangeHeaderValue(from, to);
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        idle.CancelAfter(NetworkIdleTimeout);
        using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, idle.Token);
        response.EnsureSuccessStatusCode();
        ContentRangeHeaderValue? range = response.Content.Headers.ContentRange;
        if (response.StatusCode != HttpStatusCode.PartialContent || range is null ||
            range.From != from || range.To != to || (range.Length is { } length && length != fileSize))
            throw new InvalidDataException("Зеркало не поддерживает запрос диапазона.");

        await using var content = await response.Content.ReadAsStreamAsync(idle.Token);
        await using var part = new FileStream(partPath, FileMode.Append, FileAccess.Write, FileShare.None, 1 << 16, FileOptions.Asynchronous);
        byte[] buffer = new byte[1 << 16];
        while (true)
        {
            idle.CancelAfter(NetworkIdleTimeout);
            int read;
            try
            {
                read = await content.ReadAsync(buffer, idle.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException("Скачивание зависло.");
            }

            if (read == 0)
                break;
            if (have + read > chunkLength)
                throw new InvalidDataException("Сервер вернул больше данных, чем запрошено.");
            await part.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            have += read;
            reportRead(read);
        }

        if (have != chunkLength)
            throw new IOException($"Загрузка части прервана. Получено {have} из {chunkLength} байт.");
    }

    private static string PartPath(string cache, int index) => Path.Combine(cache, index.ToString("D6") + ".part");

    /// <summary>The bytes a part already holds; a part longer than its chunk is dropped.</summary>
    private static long PartLength(string cache, int index, long chunkLength)
    {
        var part = new FileInfo(PartPath(cache, index));
        if (!part.Exists)
            return 0;
        if (part.Length <= chunkLength)
            return part.Length;
        part.Delete();
        return 0;
    }

    private static IEnumerable<string> Rotate(string[] mirrors, int index) =>
        mirrors.Length < 2 ? mirrors : mirrors.Skip(index % mirrors.Length).Concat(mirrors.Take(index % mirrors.Length));
}
