/*
 * Compares each file listed in a manifest against the client folder and sorts it into missing,
 * wrong size, wrong hash or OK, returning all results in manifest order. CheckAsync walks the list
 * and checks size first. It hashes only files whose size matches, sharing one SHA-256 hasher and
 * one read buffer across every file. An optional ClientFileVerificationCache, shared across calls
 * in one operation, lets a file with unchanged size and timestamps skip rehashing, and downloads
 * can seed it through RecordVerifiedDownload. Progress reports are throttled by a time interval.
 */
using Launcher.Core;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Launcher.Game;

public sealed class ClientFileVerificationCache
{
    /// <summary>
    /// Keyed by full path, ignoring case. Each entry pairs the file's size-and-timestamp snapshot
    /// at hashing time with its uppercase hash, and ConcurrentDictionary lets several checks share
    /// one cache.
    /// </summary>
    private readonly ConcurrentDictionary<string, (Fingerprint Snapshot, string Sha256)> _verified =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Records the supplied hash for a downloaded file without reading the file, but only if it
    /// exists and its length equals expectedSize. Otherwise the call does nothing, and the file is
    /// hashed on its next check.
    /// </summary>
    public void RecordVerifiedDownload(string fullPath, long expectedSize, string sha256)
    {
        var file = new FileInfo(fullPath);
        if (file.Exists && file.Length == expectedSize)
            Remember(file, sha256);
    }

    internal string? GetKnownHash(FileInfo file)
    {
        // Reparse points are never looked up or stored, so they are always hashed again.
        if ((file.Attributes & FileAttributes.ReparsePoint) != 0)
            return null;
        // A hit needs the same size, last-write time and creation time as when the hash was
        // remembered. Any change makes this return null, so the caller rehashes.
        return _verified.TryGetValue(file.FullName, out var entry) &&
            entry.Snapshot == Snapshot(file)
                ? entry.Sha256
                : null;
    }

    internal void Remember(FileInfo file, string sha256)
    {
        if ((file.Attributes & FileAttributes.ReparsePoint) != 0)
            return;
        // Overwrites any earlier entry for the path; the hash is uppercased so cached and computed
        // values have the same form.
        _verified[file.FullName] = (Snapshot(file), sha256.ToUpperInvariant());
    }

    private static Fingerprint Snapshot(FileInfo file) =>
        new(file.Length, file.LastWriteTimeUtc, file.CreationTimeUtc);

    private readonly record struct Fingerprint(
        long Size,
        DateTime LastWriteUtc,
        DateTime CreationUtc);
}

public static class ClientFileChecker
{
    public static async Task<ClientCheckSummary> CheckAsync(
        string clientRoot,
        ClientManifest manifest,
        IProgress<ClientFileCheckProgress>? progress = null,
        CancellationToken cancellationToken = default,
        ClientFileVerificationCache? verifiedInOperation = null,
        TimeSpan progressInterval = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientRoot);
        ArgumentNullException.ThrowIfNull(manifest);

        // Trailing separators are stripped so rootPrefix below ends with exactly one, e.g.
        // C:\Game\ becomes C:\Game with prefix C:\Game\.
        var root = Path.GetFullPath(clientRoot).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);

        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException("Папка клиента не найдена:\r\n" + root);

        var rootPrefix = root + Path.DirectorySeparatorChar;
        var results = new List<ClientFileCheckResult>(manifest.Files.Count);
        var lastReport = System.Diagnostics.Stopwatch.GetTimestamp();
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[]? hashBuffer = null;

        for (var index = 0; index < manifest.Files.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var manifestFile = manifest.Files[index];
            var relativePath = manifestFile.Path.Replace(
                Path.AltDirectorySeparatorChar,
                Path.DirectorySeparatorChar);
            // Joined to the prefix, so a drive root such as C:\ is not left as the bare, drive-
            // relative C:.
            var fullPath = Path.GetFullPath(Path.Combine(rootPrefix, relativePath));

            // Rejects entries that resolve outside the root, such as ..\x or C:\GameX\a against
            // root C:\Game. One such entry aborts the whole check with an exception.
            if (!fullPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Manifest содержит путь за пределами клиента:\r\n" + manifestFile.Path);

            ClientFileCheckResult result;
            // A missing file is reported with actual size 0 and no actual hash.
            if (!File.Exists(fullPath))
            {
                result = new ClientFileCheckResult(
                    manifestFile.Path,
                    ClientFileState.Missing,
                    manifestFile.Size,
                    0,
                    manifestFile.Sha256,
                    null);
            }
            else
            {
                var info = new FileInfo(fullPath);
                // Size is compared first, so a file of the wrong length is never read.
                if (info.Length != manifestFile.Size)
                {
                    result = new ClientFileCheckResult(
                        manifestFile.Path,
                        ClientFileState.SizeMismatch,
                        manifestFile.Size,
                        info.Length,
                        manifestFile.Sha256,
                        null);
                }
                else
                {
                    var actualSha256 = verifiedInOperation?.GetKnownHash(info);
                    if (actualSha256 is null)
                    {
                        // The 1 MiB buffer is allocated once, on the first file that actually
                        // needs hashing, and reused for every later file.
                        hashBuffer ??= new byte[1024 * 1024];
                        actualSha256 = await ComputeSha256Async(
                            fullPath,
                            hasher,
                            hashBuffer,
                            cancellationToken);
                        // The cache records the hash actually computed, whether or not it matches
                        // the manifest.
                        verifiedInOperation?.Remember(info, actualSha256);
                    }
                    // Hex case is ignored, so a lowercase manifest hash matches the uppercase
                    // computed one.
                    var state = string.Equals(
                            actualSha256,
                            manifestFile.Sha256,
                            StringComparison.OrdinalIgnoreCase)
                        ? ClientFileState.Ok
                        : ClientFileState.HashMismatch;

                    result = new ClientFileCheckResult(
                        manifestFile.Path,
                        state,
                        manifestFile.Size,
                        info.Length,
                        manifestFile.Sha256,
                        actualSha256);
                }
            }

            results.Add(result);
            // Reports on the first and last file, and otherwise only once progressInterval has
            // passed since the last report; with the default zero interval every file is reported.
            // Completed is 1-based, e.g. 3 of 10 after the third file.
            if (progress is not null &&
                (index == 0 ||
                    index + 1 == manifest.Files.Count ||
                    System.Diagnostics.Stopwatch.GetElapsedTime(lastReport) >= progressInterval))
            {
                lastReport = System.Diagnostics.Stopwatch.GetTimestamp();
                progress.Report(new ClientFileCheckProgress(
                    index + 1,
                    manifest.Files.Count,
                    manifestFile.Path));
            }
        }

        return new ClientCheckSummary(results);
    }

    private static async Task<string> ComputeSha256Async(
        string path,
        IncrementalHash hasher,
        byte[] buffer,
        CancellationToken cancellationToken)
    {
        // A buffer size of 1 turns off FileStream's own buffering, since reads go straight into
        // the caller's 1 MiB buffer. FileShare.Read lets other readers open the file meanwhile.
        await using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            1,
            FileOptions.SequentialScan | FileOptions.Asynchronous);

        int read;
        while ((read = await stream.ReadAsync(buffer.AsMemory(), cancellationToken)) > 0)
        {
            hasher.AppendData(buffer.AsSpan(0, read));
        }

        // GetHashAndReset leaves the shared hasher empty for the next file; ToHexString yields
        // uppercase hex.
        return Convert.ToHexString(hasher.GetHashAndReset());
    }
}

public sealed record ClientFileCheckProgress(int Completed, int Total, string RelativePath);

public sealed record ClientFileCheckResult(
    string RelativePath,
    ClientFileState State,
    long ExpectedSize,
    long ActualSize,
    string ExpectedSha256,
    string? ActualSha256)
{
    public bool IsValid => State == ClientFileState.Ok;
}
