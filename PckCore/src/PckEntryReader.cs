/*
 * Decodes an archive's file table into entry records. ReadEntries gets the version, table offset
 * and entry count from PckReader.ReadInfo and seeks to the table. For each record it reads two
 * masked words, unmasks the record length with the profile keys and checks it against the second
 * key. It then inflates short records and parses a fixed layout for each version. Each entry's
 * data must end at or before the table start, and the table must end exactly where the footer
 * begins.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace PckCore;

public static class PckEntryReader
{
    /// <summary>
    /// Stored records shorter than these sizes are zlib-compressed, and longer or equal ones are
    /// used as-is: 276 for version 2, 288 for version 3.
    /// </summary>
    private const int V2CanonicalSize = 276;
    private const int V3CanonicalSize = 288;
    /// <summary>
    /// Caps one stored table record at 1 MiB, so a bad unmasked length fails before anything is
    /// allocated for it.
    /// </summary>
    private const int MaxStoredEntrySize = 1 * 1024 * 1024;

    public static IReadOnlyList<PckArchiveEntry> ReadEntries(
        string archivePath,
        PckKeyProfile profile)
    {
        // Registers code-page encodings so code page 936 can be obtained; entry paths are decoded
        // with it.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var gbk = Encoding.GetEncoding(936);

        var info = PckReader.ReadInfo(archivePath, profile);

        if (!info.OffsetValid)
            throw new InvalidDataException(
                "FileTableOffset is invalid for this key profile.");

        using var fs = new PckArchiveStream(archivePath);
        using var reader = new BinaryReader(fs, Encoding.UTF8, leaveOpen: true);

        // The footer follows the table: 288 bytes for version 3 and 280 otherwise, so tableEnd is
        // where the table must stop.
        long footerSize = info.Version == 3 ? 288 : 280;
        long tableEnd = fs.Length - footerSize;

        fs.Seek(info.FileTableOffset, SeekOrigin.Begin);

        var entries = new List<PckArchiveEntry>(info.EntryCount);

        for (int i = 0; i < info.EntryCount; i++)
        {
            // Each record begins with two 4-byte masked words, and this check stops them from
            // being read out of the footer.
            if (fs.Position + 8 > tableEnd)
            {
                throw new InvalidDataException(
                    $"Table ended before entry {i}.");
            }

            int storedKey1 = reader.ReadInt32();
            int storedKey2 = reader.ReadInt32();

            // The first word XOR Key1 gives the stored record length; for example, stored 0x1234
            // with Key1 0x1000 gives 0x0234, which is 564 bytes.
            int recordSize = storedKey1 ^ profile.Key1;

            if (recordSize <= 0 || recordSize > MaxStoredEntrySize)
            {
                throw new InvalidDataException(
                    $"Invalid entry size {recordSize} at index {i}.");
            }

            // The second word must equal that length XOR Key2, so both profile keys are checked on
            // every record.
            int expectedKey2 = recordSize ^ profile.Key2;

            if (storedKey2 != expectedKey2)
            {
                throw new InvalidDataException(
                    $"KEY_2 validation failed at entry {i}.");
            }

            if (fs.Position + recordSize > tableEnd)
            {
                throw new InvalidDataException(
                    $"Entry {i} exceeds table boundary.");
            }

            byte[] stored = reader.ReadBytes(recordSize);

            // ReadBytes returns a shorter array at end of stream instead of throwing, so the
            // length is compared here.
            if (stored.Length != recordSize)
            {
                throw new EndOfStreamException(
                    $"Unexpected end of table at entry {i}.");
            }

            byte[] raw;

            switch (info.Version)
            {
                case 2:
                    // A 200-byte stored V2 record is below 276 and is inflated; a 276-byte one is
                    // parsed raw.
                    raw = recordSize < V2CanonicalSize
                        ? Decompress(stored)
                        : stored;
                    break;

                case 3:
                    raw = recordSize < V3CanonicalSize
                        ? Decompress(stored)
                        : stored;
                    break;

                default:
                    throw new InvalidDataException(
                        $"Unsupported version {info.Version}.");
            }

            var entry = info.Version == 2
                ? ParseV2(raw, gbk, i)
                : ParseV3(raw, gbk, i);

            // Checked per entry, so the first record pointing past the table start aborts the
            // whole read.
            ValidateDataRange(entry, info.FileTableOffset, i);

            entries.Add(entry);
        }

        // Every byte between the table offset and the footer must be consumed; leftover or overrun
        // bytes mean EntryCount and the table disagree.
        if (fs.Position != tableEnd)
        {
            throw new InvalidDataException(
                $"File table boundary mismatch. " +
                $"ParsedEnd={fs.Position}, FooterStart={tableEnd}");
        }

        return entries;
    }

    /// <summary>
    /// Version 2 layout: a 260-byte zero-terminated path, then an unsigned 32-bit offset at 260,
    /// size at 264 and compressed size at 268, all little-endian, so at least 272 bytes.
    /// </summary>
    private static PckArchiveEntry ParseV2(
        byte[] raw,
        Encoding gbk,
        int index)
    {
        if (raw.Length < 272)
        {
            throw new InvalidDataException(
                $"V2 entry {index} expanded to only {raw.Length} bytes.");
        }

        string path = DecodePath(raw, gbk);

        uint offset =
            BinaryPrimitives.ReadUInt32LittleEndian(
                raw.AsSpan(260, 4));

        int size =
            BinaryPrimitives.ReadInt32LittleEndian(
                raw.AsSpan(264, 4));

        int cSize =
            BinaryPrimitives.ReadInt32LittleEndian(
                raw.AsSpan(268, 4));

        return new PckArchiveEntry(
            path,
            offset,
            size,
            cSize);
    }

    /// <summary>
    /// Version 3 keeps the 260-byte path but reads a 64-bit offset at 264, size at 272 and
    /// compressed size at 276, so it needs 280 bytes.
    /// </summary>
    private static PckArchiveEntry ParseV3(
        byte[] raw,
        Encoding gbk,
        int index)
    {
        if (raw.Length < 280)
        {
            throw new InvalidDataException(
                $"V3 entry {index} expanded to only {raw.Length} bytes.");
        }

        string path = DecodePath(raw, gbk);

        long offset =
            BinaryPrimitives.ReadInt64LittleEndian(
                raw.AsSpan(264, 8));

        int size =
            BinaryPrimitives.ReadInt32LittleEndian(
                raw.AsSpan(272, 4));

        int cSize =
            BinaryPrimitives.ReadInt32LittleEndian(
                raw.AsSpan(276, 4));

        return new PckArchiveEntry(
            path,
            offset,
            size,
            cSize);
    }

    /// <summary>
    /// Stops at the first zero byte or after 260 bytes, whichever comes first, then turns forward
    /// slashes into backslashes.
    /// </summary>
    private static string DecodePath(
        byte[] raw,
        Encoding gbk)
    {
        int len = 0;

        while (len < 260 && raw[len] != 0)
            len++;

        return gbk
            .GetString(raw, 0, len)
            .Replace('/', '\\');
    }

    /// <summary>
    /// Rejects negative fields, then requires Offset + CSize &lt;= tableOffset, written as a
    /// subtraction so the sum cannot overflow; with the table at 1000, offset 900 and CSize 150,
    /// 150 &gt; 100 is rejected.
    /// </summary>
    private static void ValidateDataRange(
        PckArchiveEntry entry,
        long tableOffset,
        int index)
    {
        if (entry.Offset < 0 || entry.Size < 0 || entry.CSize < 0)
        {
            throw new InvalidDataException(
                $"Negative file metadata at entry {index}: {entry.Path}");
        }

        if (entry.Offset > tableOffset ||
            entry.CSize > tableOffset - entry.Offset)
        {
            throw new InvalidDataException(
                $"Invalid data range at entry {index}: {entry.Path}");
        }
    }

    /// <summary>
    /// Inflates the whole zlib stream into a new array; the result length is whatever the stream
    /// yields.
    /// </summary>
    private static byte[] Decompress(byte[] input)
    {
        using var ms = new MemoryStream(input);
        using var z = new ZLibStream(ms, CompressionMode.Decompress);
        using var output = new MemoryStream();

        z.CopyTo(output);

        return output.ToArray();
    }
}
