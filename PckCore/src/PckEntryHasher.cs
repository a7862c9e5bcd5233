/*
 * Hashes the unpacked content of archive entries. ComputeAll opens the archive once, reads each
 * entry through PckExtractor.ReadEntry and returns its path, size and SHA-256 (hex) in entry
 * order. An exception thrown by the progress sink, such as a cancellation, ends the run.
 */
using System.Security.Cryptography;

namespace PckCore;

public sealed record PckHashProgress(int Completed, int Total);

public sealed record PckEntryHash(string Path, long Size, string Sha256);

public static class PckEntryHasher
{
    public static IReadOnlyList<PckEntryHash> ComputeAll(
        string archivePath,
        IReadOnlyList<PckArchiveEntry> entries,
        IProgress<PckHashProgress>? progress = null)
    {
        using var fs = new PckArchiveStream(archivePath);
        var hashes = new List<PckEntryHash>(entries.Count);
        foreach (PckArchiveEntry entry in entries)
        {
            byte[] data = PckExtractor.ReadEntry(fs, entry);
            hashes.Add(new PckEntryHash(entry.Path, data.Length, Convert.ToHexString(SHA256.HashData(data))));
            progress?.Report(new PckHashProgress(hashes.Count, entries.Count));
        }

        return hashes;
    }
}
