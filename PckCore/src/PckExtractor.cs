/*
 * Writes archive entries to disk. ReadEntry seeks to an entry's offset, reads CSize bytes, and
 * inflates them to exactly Size bytes when CSize is smaller; otherwise it returns the first Size
 * bytes. ExtractEntry writes one entry to a given path. ExtractAll opens the archive once and maps
 * every entry path under an output root, refusing any that resolves outside it. It reports
 * progress in steps of about a thousandth of the entries.
 */
using System.IO.Compression;

namespace PckCore;

/// <summary>
/// Snapshot of Completed out of Total entries written, with the path of the latest one.
/// </summary>
public sealed record PckExtractionProgress(
    int Completed,
    int Total,
    string CurrentPath);

public static class PckExtractor
{
    public static void ExtractEntry(
        string archivePath,
        PckArchiveEntry entry,
        string outputPath)
    {
        using var fs = new PckArchiveStream(archivePath);

        // The entry is read and decoded before any output directory is created, so bad data leaves
        // no empty folders.
        byte[] data = ReadEntry(fs, entry);

        string dst = Path.GetFullPath(outputPath);

        string? directory = Path.GetDirectoryName(dst);

        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        File.WriteAllBytes(dst, data);
    }

    public static void ExtractAll(
        string archivePath,
        IReadOnlyList<PckArchiveEntry> entries,
        string outputDirectory,
        IProgress<PckExtractionProgress>? progress = null)
    {
        string root = Path.GetFullPath(outputDirectory);

        Directory.CreateDirectory(root);

        string rootWithSep = root.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;

        using var fs = new PckArchiveStream(archivePath);

        int completed = 0;
        // Reports at most about 1000 times: with 25,000 entries reportEvery is 25, and with 500
        // entries it is 1, so every entry reports.
        int reportEvery = Math.Max(1, entries.Count / 1000);

        foreach (var entry in entries)
        {
            // Both slash kinds become the platform separator, and leading separators are dropped
            // so Path.Combine cannot treat the entry as rooted.
            string relative = entry.Path
                .Replace('/', Path.DirectorySeparatorChar)
                .Replace('\\', Path.DirectorySeparatorChar)
                .TrimStart(Path.DirectorySeparatorChar);

            if (string.IsNullOrWhiteSpace(relative))
            {
                throw new InvalidDataException(
                    "Archive contains an empty file path.");
            }

            // GetFullPath collapses .. segments, so an entry such as ..\x resolves above root and
            // fails the prefix check below.
            string dst = Path.GetFullPath(
                Path.Combine(root, relative));

            // Comparing against root plus a trailing separator keeps a sibling folder such as
            // root2 from passing as inside root; case is ignored.
            if (!dst.StartsWith(
                rootWithSep,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "Unsafe path in archive: " + entry.Path);
            }

            byte[] data = ReadEntry(fs, entry);

            string? directory = Path.GetDirectoryName(dst);

            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            File.WriteAllBytes(dst, data);

            completed++;

            // The final entry always reports, even when the count is not a multiple of
            // reportEvery.
            if (completed == entries.Count ||
                (completed % reportEvery) == 0)
            {
                progress?.Report(new PckExtractionProgress(
                    completed,
                    entries.Count,
                    entry.Path));
            }
        }
    }

    internal static byte[] ReadEntry(
        PckArchiveStream fs,
        PckArchiveEntry entry)
    {
        ValidateEntry(fs, entry);

        fs.Seek(entry.Offset, SeekOrigin.Begin);

        byte[] stored = new byte[entry.CSize];

        ReadExactly(fs, stored);

        // A CSize smaller than Size marks compressed data; equal or larger means the bytes are
        // stored as-is.
        if (entry.CSize < entry.Size)
        {
            return DecompressExact(
                stored,
                entry.Size,
                entry.Path);
        }

        if (stored.Length < entry.Size)
        {
            throw new InvalidDataException(
                "Stored data is shorter than declared size: " + entry.Path);
        }

        if (stored.Length == entry.Size)
            return stored;

        // Stored data longer than Size is cut down; for example, CSize 10 with Size 8 returns the
        // first 8 bytes.
        byte[] trimmed = new byte[entry.Size];
        Buffer.BlockCopy(stored, 0, trimmed, 0, entry.Size);

        return trimmed;
    }

    /// <summary>
    /// Requires Offset + CSize to fit within the stream length, using subtraction so the check
    /// cannot overflow.
    /// </summary>
    internal static void ValidateEntry(
        PckArchiveStream stream,
        PckArchiveEntry entry)
    {
        if (entry.Offset < 0 || entry.Size < 0 || entry.CSize < 0)
        {
            throw new InvalidDataException(
                "Invalid metadata for: " + entry.Path);
        }

        if (entry.Offset > stream.Length ||
            entry.CSize > stream.Length - entry.Offset)
        {
            throw new InvalidDataException(
                "File data is outside archive: " + entry.Path);
        }
    }

    /// <summary>
    /// Reads until expectedSize bytes arrive or the stream ends; a short result throws, and data
    /// past expectedSize is never read.
    /// </summary>
    private static byte[] DecompressExact(
        byte[] stored,
        int expectedSize,
        string path)
    {
        using var ms = new MemoryStream(stored);
        using var z = new ZLibStream(
            ms,
            CompressionMode.Decompress);

        byte[] output = new byte[expectedSize];

        int offset = 0;

        while (offset < output.Length)
        {
            int read = z.Read(
                output,
                offset,
                output.Length - offset);

            if (read <= 0)
                break;

            offset += read;
        }

        if (offset != expectedSize)
        {
            throw new InvalidDataException(
                $"Decompressed data is shorter than PCK Size for {path}. " +
                $"Expected={expectedSize}, Actual={offset}");
        }

        return output;
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked; a zero read before the buffer
    /// fills throws.
    /// </summary>
    private static void ReadExactly(
        Stream stream,
        byte[] buffer)
    {
        int offset = 0;

        while (offset < buffer.Length)
        {
            int read = stream.Read(
                buffer,
                offset,
                buffer.Length - offset);

            if (read <= 0)
                throw new EndOfStreamException(
                    "Unexpected end of PCK data.");

            offset += read;
        }
    }
}
