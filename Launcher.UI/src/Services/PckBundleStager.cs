/*
 * Matches a repair plan to a prebuilt payload bundle, fetches and verifies that bundle, then
 * unpacks its resources into staging paths. Find hashes the plan's non-delete operations into a
 * fingerprint and picks a bundle whose recorded plan hash equals it. StageAsync reuses a package
 * already on disk if its size and SHA-256 match, and otherwise downloads it. It then splits the
 * download list into contiguous index ranges for one or more extractors. The downloads,
 * destinations and staged collections are parallel by index, so each extractor fills only the
 * staged slots of its own range.
 */
using Launcher.Core;
using Launcher.Network;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace Launcher.UI.Services;

internal static class PckBundleStager
{
    public static PckPayloadBundle? Find(PckArchiveManifest archive, PckInternalRepairPlan plan)
    {
        if (archive.PayloadBundles is not { Count: > 0 }) return null;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Deletes are excluded, and the operations are sorted by their normalized path with
        // ordinal comparison, so the fingerprint does not depend on plan order or slash style.
        foreach (var operation in plan.Operations.Where(static x => x.Kind != PckInternalRepairOperationKind.Delete).OrderBy(x => Normalize(x.DownloadPath), StringComparer.Ordinal))
        {
            // Each operation contributes the path, the invariant-culture size and the upper-cased
            // hash, separated by NUL and ended by a newline.
            var line = Normalize(operation.DownloadPath) + "\0" + operation.Size.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\0" + operation.Sha256.ToUpperInvariant() + "\n";
            hash.AppendData(Encoding.UTF8.GetBytes(line));
        }
        var fingerprint = Convert.ToHexString(hash.GetHashAndReset());
        var bytes = plan.DownloadBytes;
        // A bundle qualifies only if it is no larger than the plan's own download bytes and its
        // plan hash matches, compared case-insensitively.
        return archive.PayloadBundles.FirstOrDefault(bundle => bundle.Size <= bytes && string.Equals(bundle.PlanSha256, fingerprint, StringComparison.OrdinalIgnoreCase));
    }
    public static async Task StageAsync(string stageRoot, PckPayloadBundle bundle, IReadOnlyList<PckInternalRepairOperation> downloads, IReadOnlyList<string> destinations, PckStagedPayloadFile[] staged, IReadOnlyList<string> mirrors, bool allowRanges, long freeSpace, BatchTransferReporter packageProgress, BatchTransferReporter resourceProgress, CancellationToken token)
    {
        var packagePath = Path.GetFullPath(Path.Combine(stageRoot, bundle.Path));
        // The resolved package path must lie under the stage root and must not equal any resource
        // destination.
        if (!packagePath.StartsWith(stageRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || destinations.Contains(packagePath, StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException("Путь пакета дельты конфликтует с каталогом ресурсов.");
        try
        {
            if (!await VerifyPackageAsync(packagePath, bundle, token))
            {
                // The range downloader is used only when ranges are allowed, free space is at
                // least twice the bundle size, the bundle is at least 64 MiB, and no ".download"
                // file exists beside the package.
                if (allowRanges && freeSpace / 2 >= bundle.Size
                    && bundle.Size >= 64L * 1024 * 1024 && !File.Exists(packagePath + ".download"))
                    await ParallelRangeDownloader.DownloadAsync(stageRoot, bundle.Path, bundle.Size, bundle.Sha256, DownloadMirrorOrder.SplitReleaseMirrors(mirrors).Active, packageProgress, token, mirrors: mirrors);
                else await VerifiedFileDownloader.DownloadAndReplaceAsync(stageRoot, bundle.Path, bundle.Size, bundle.Sha256, mirrors, packageProgress, token);
            }
            packageProgress.CompleteFile(bundle.Path, bundle.Size);
            // Parallel extraction needs ranges allowed and at least 512 downloads, and it is
            // capped at four extractors; a single processor still gets one.
            int extractors = allowRanges && downloads.Count >= 512 ? Math.Clamp(Environment.ProcessorCount / 2, 1, 4) : 1;
            var tasks = new Task[extractors];
            for (int i = 0; i < extractors; i++)
            {
                // For example, 1000 downloads over 4 extractors give the ranges 0–250, 250–500,
                // 500–750 and 750–1000.
                int start = downloads.Count * i / extractors;
                int end = downloads.Count * (i + 1) / extractors;
                tasks[i] = Task.Run(() => Extract(packagePath, start, end, downloads, destinations, staged, resourceProgress, token), token);
            }
            await Task.WhenAll(tasks);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or HttpRequestException or NotSupportedException)
        {
            // The package file is deleted, and the exception is not rethrown.
            File.Delete(packagePath);
        }
    }
    private static void Extract(string packagePath, int start, int end, IReadOnlyList<PckInternalRepairOperation> downloads, IReadOnlyList<string> destinations, PckStagedPayloadFile[] staged, BatchTransferReporter resourceProgress, CancellationToken token)
    {
        // Each extractor opens its own archive and checks the whole entry set, not just its own
        // range.
        using var archive = ZipFile.OpenRead(packagePath);
        if (archive.Entries.Count != downloads.Count) throw new InvalidDataException("Количество файлов в пакете дельты PCK не совпадает с планом.");
        var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
        foreach (var entry in archive.Entries)
            if (!entries.TryAdd(entry.FullName, entry)) throw new InvalidDataException("Повторный файл в пакете дельты PCK.");
        var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The 128 KiB buffer and the digest belong to this extractor. GetHashAndReset clears the
        // digest for the next item.
        var buffer = new byte[128 << 10]; using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        for (int index = start; index < end; index++)
        {
            token.ThrowIfCancellationRequested();
            var item = downloads[index];
            if (!entries.TryGetValue(Normalize(item.DownloadPath), out var entry) || entry.Length != item.Size)
                throw new InvalidDataException("В пакете отсутствует ресурс нужного размера: " + item.Path);
            var destination = destinations[index]; var directory = Path.GetDirectoryName(destination)!;
            if (directories.Add(directory)) Directory.CreateDirectory(directory);
            // A unique temporary name, opened with CreateNew, keeps partial output away from the
            // destination until the hash has been checked.
            var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".bundle-extract";
            try
            {
                using (var input = entry.Open())
                using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.SequentialScan))
                {
                    long remaining = item.Size;
                    while (remaining > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        int read = input.Read(buffer, 0, (int)Math.Min(remaining, buffer.Length)); if (read == 0) throw new InvalidDataException("Пакет содержит неполный ресурс: " + item.Path);
                        digest.AppendData(buffer.AsSpan(0, read)); output.Write(buffer, 0, read); remaining -= read;
                    }
                    // Reading one more byte catches an entry longer than its declared size. The
                    // hash is then compared against the manifest in fixed time.
                    if (input.Read(buffer, 0, 1) != 0 || !CryptographicOperations.FixedTimeEquals(digest.GetHashAndReset(), Convert.FromHexString(item.Sha256)))
                        throw new InvalidDataException("Ресурс пакета не совпадает с манифестом: " + item.Path);
                }
                // The existing destination is overwritten. If anything fails earlier, the finally
                // block deletes the temporary file.
                File.Move(temporary, destination, true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            // Ranges do not overlap, so no two extractors write to the same staged slot.
            staged[index] = new(item, destination); resourceProgress.CompleteFile(item.DownloadPath, item.Size);
        }
    }
    private static async Task<bool> VerifyPackageAsync(string path, PckPayloadBundle bundle, CancellationToken token)
    {
        // A missing file or a size mismatch returns false without hashing.
        var info = new FileInfo(path); if (!info.Exists || info.Length != bundle.Size) return false;
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 << 10, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var actual = await SHA256.HashDataAsync(input, token);
        return CryptographicOperations.FixedTimeEquals(actual, Convert.FromHexString(bundle.Sha256));
    }
    private static string Normalize(string path) => path.Replace('\\', '/');
}
