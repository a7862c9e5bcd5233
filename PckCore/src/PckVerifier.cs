/*
 * Checks that each entry lies inside the archive and, if compressed, inflates to exactly its
 * recorded size, throwing at the first failure. One archive stream is shared across all entries,
 * and each check seeks to that entry's offset.
 */
using System.IO.Compression;

namespace PckCore;

public static class PckVerifier
{
    public static void VerifyAll(
        string archivePath,
        IReadOnlyList<PckArchiveEntry> entries,
        IProgress<PckVerifyProgress>? progress = null)
    {
        using PckArchiveStream fs = new(archivePath, false);

        int completed = 0;
        // Integer division means 2,500 entries give 2, so every second entry reports, while under
        // 2,000 entries give 1; Math.Max avoids a zero modulus.
        int interval = Math.Max(1, entries.Count / 1000);

        foreach (PckArchiveEntry entry in entries)
        {
            VerifyEntry(fs, entry);

            completed++;

            // The last entry always reports, so Completed reaches Total; an empty list reports
            // nothing.
            if (completed == entries.Count ||
                completed % interval == 0)
            {
                progress?.Report(
                    new PckVerifyProgress(
                        completed,
                        entries.Count,
                        entry.Path));
            }
        }
    }

    private static void VerifyEntry(
        PckArchiveStream fs,
        PckArchiveEntry entry)
    {
        if (entry.Offset < 0 ||
            entry.Size < 0 ||
            entry.CSize < 0)
        {
            throw new InvalidDataException(
                "Invalid metadata: " + entry.Path);
        }

        // Comparing CSize with the remaining length avoids overflowing Offset + CSize.
        if (entry.Offset > fs.Length ||
            entry.CSize > fs.Length - entry.Offset)
        {
            throw new InvalidDataException(
                "Data outside archive: " + entry.Path);
        }

        fs.Seek(entry.Offset, SeekOrigin.Begin);

        byte[] source = new byte[entry.CSize];

        ReadExactly(fs, source);

        // A stored size not smaller than the expanded size marks an uncompressed entry, which is
        // only bounds-checked.
        if (entry.CSize >= entry.Size)
        {
            if (source.Length < entry.Size)
            {
                throw new InvalidDataException(
                    "Stored size mismatch: " + entry.Path);
            }

            return;
        }

        using MemoryStream input = new(source);

        using ZLibStream zlib =
            new(input, CompressionMode.Decompress);

        byte[] buffer = new byte[64 * 1024];

        int produced = 0;

        // Output is counted and discarded, and each request is capped at the remaining size; for
        // example, Size 150,000 asks for 65,536, 65,536, then 18,928 bytes.
        while (produced < entry.Size)
        {
            int request = Math.Min(
                buffer.Length,
                entry.Size - produced);

            int read = zlib.Read(buffer, 0, request);

            if (read <= 0)
                break;

            produced += read;
        }

        if (produced != entry.Size)
        {
            throw new InvalidDataException(
                $"Decompressed size mismatch for {entry.Path}. " +
                $"Expected={entry.Size}, Actual={produced}");
        }
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so this loops until the buffer is full or
    /// throws on early end.
    /// </summary>
    private static void ReadExactly(
        Stream stream,
        byte[] buffer)
    {
        int total = 0;

        while (total < buffer.Length)
        {
            int read = stream.Read(
                buffer,
                total,
                buffer.Length - total);

            if (read <= 0)
                throw new EndOfStreamException(
                    "Unexpected end of archive.");

            total += read;
        }
    }
}
