/*
 * Writes a version 3 archive from every file under a folder into a temporary file, then renames it
 * to the requested name once it is complete. A header with a size placeholder comes first. Each
 * file's bytes follow, zlib-compressed only when that is smaller, and an entry with its relative
 * path, offset and both sizes is kept in memory. The entries are then written as a file table,
 * each record prefixed by its stored length XORed with the profile's two keys, and a footer
 * locates the table through an XORed offset. Finally, the real archive size is written over the
 * placeholder.
 */
using System.Buffers.Binary;
using System.Text;

namespace PckCore;

public static class PckPacker
{
    /// <summary>
    /// Each table record is 288 bytes before compression: a zero-padded GBK path, then the offset,
    /// size and compressed size at fixed positions.
    /// </summary>
    private const int EntrySizeV3 = 288;
    private const int DescriptionFieldSize = 252;
    private const string Description = "Angelica File Package, Perfect World Co. Ltd. 2002~2008. All Rights Reserved.\r\nCreated by WinPCK v1.33.0.2";

    public static void PackV3(
        string sourceDirectory, string outputPck, PckKeyProfile profile,
        IProgress<PckPackProgress>? progress = null)
    {
        string source = Path.GetFullPath(sourceDirectory);
        if (!Directory.Exists(source))
        {
            throw new DirectoryNotFoundException("Source folder not found: " + source);
        }

        string output = Path.GetFullPath(outputPck);

        // Trailing separators are trimmed and exactly one is added back, so the prefix test
        // matches only paths inside the folder. Example: with source C:\res, C:\res\out.pck is
        // rejected but C:\res2.pck passes, because the prefix is C:\res\.
        var sourceTrim = source.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar
        );

        string sourcePrefix = sourceTrim + Path.DirectorySeparatorChar;
        if (output.StartsWith(sourcePrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Нельзя сохранять создаваемый PCK внутри папки, которая сейчас упаковывается.");
        }
        if (File.Exists(output))
        {
            throw new IOException("Output PCK already exists: " + output);
        }

        string? outputDir = Path.GetDirectoryName(output);
        if (!string.IsNullOrEmpty(outputDir))
        {
            Directory.CreateDirectory(outputDir);
        }

        // A temporary file left by an earlier run is removed so that the CreateNew open below can
        // succeed.
        string tempOutput = output + ".tmp";
        if (File.Exists(tempOutput))
        {
            File.Delete(tempOutput);
        }

        // Code page 936 is available only after the code pages provider is registered. The
        // exception fallbacks make a name that GBK cannot encode throw, instead of being stored
        // with replacement characters.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Encoding gbk = Encoding.GetEncoding(936,
            EncoderFallback.ExceptionFallback,
            DecoderFallback.ExceptionFallback);

        string[] files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
        // Sorting gives the same data order and table order on every run, whatever order the file
        // system lists the files in.
        Array.Sort(files, StringComparer.OrdinalIgnoreCase);
        if (files.Length == 0)
        {
            throw new InvalidDataException("Source folder contains no files.");
        }

        try
        {
            using (var fs = new FileStream(tempOutput, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            using (var bw = new BinaryWriter(fs, Encoding.UTF8, leaveOpen: true))
            {
                bw.Write(profile.Fsig1);
                // Eight-byte placeholder for the archive size. It is overwritten at offset 4 once
                // the final length is known.
                bw.Write(0L);
                bw.Write(profile.Fsig2);

                var entries = new List<PckArchiveEntry>(files.Length);
                int written = 0;
                // Keeps progress reports to roughly a thousand. Example: 2,500 files give a step
                // of 2 and a report every second file, and fewer than 1,000 files give a step of
                // 1. The last file is always reported.
                int progressStep = Math.Max(1, files.Length / 1000);
                foreach (string file in files)
                {
                    byte[] original = File.ReadAllBytes(file);
                    byte[] compressed = Compress(original);
                    // Compress returns empty input unchanged and 0 < 0 is false, so an empty file
                    // is stored raw with both sizes 0.
                    byte[] payload = compressed.Length < original.Length ? compressed : original;

                    // The offset is read before the payload is written, so it points at the
                    // payload's first byte.
                    long offset = fs.Position;
                    bw.Write(payload);

                    string relative = Path.GetRelativePath(source, file).Replace('/', '\\');
                    ValidatePath(relative, gbk);
                    entries.Add(new PckArchiveEntry(relative, offset, original.Length, payload.Length));

                    written++;
                    if (written == files.Length || written % progressStep == 0)
                    {
                        progress?.Report(new PckPackProgress(written, files.Length, relative));
                    }
                }

                long fileTableOffset = fs.Position;
                foreach (PckArchiveEntry entry in entries)
                {
                    byte[] entryBytes = BuildEntryV3(entry, gbk);
                    byte[] compressed = Compress(entryBytes);
                    byte[] payload = compressed.Length < entryBytes.Length ? compressed : entryBytes;
                    // Each record's stored length is written twice, once XORed with Key1 and once
                    // with Key2, ahead of the record bytes.
                    bw.Write(payload.Length ^ profile.Key1);
                    bw.Write(payload.Length ^ profile.Key2);
                    bw.Write(payload);
                }

                WriteFooterV3(bw, fileTableOffset, entries.Count, profile);
                bw.Flush();

                // Length is read after the flush, so it includes the footer. Seeking back to the
                // end afterwards leaves the stream positioned after the footer.
                long archiveSize = fs.Length;
                fs.Seek(4, SeekOrigin.Begin);
                bw.Write(archiveSize);
                bw.Flush();
                fs.Seek(0, SeekOrigin.End);
            }
        }
        catch
        {
            // Any failure removes the partial temporary file, so the output name appears only
            // through the move below.
            if (File.Exists(tempOutput))
            {
                File.Delete(tempOutput);
            }
            throw;
        }

        // The move runs after the using block has closed the FileStream, which holds
        // FileShare.None while open.
        File.Move(tempOutput, output);
    }

    internal static byte[] BuildEntryV3(PckArchiveEntry entry, Encoding gbk)
    {
        var result = new byte[EntrySizeV3];
        byte[] path = gbk.GetBytes(entry.Path);
        // The 260-byte limit keeps the path clear of the fields that follow. Bytes 260 to 263 and
        // 280 to 287 stay zero.
        if (path.Length > 260)
        {
            throw new InvalidDataException("PCK path is longer than 260 GBK bytes: " + entry.Path);
        }
        Buffer.BlockCopy(path, 0, result, 0, path.Length);
        BinaryPrimitives.WriteInt64LittleEndian(result.AsSpan(264, 8), entry.Offset);
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(272, 4), entry.Size);
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(276, 4), entry.CSize);
        return result;
    }

    internal static void WriteFooterV3(
        BinaryWriter bw, long fileTableOffset,
        int entryCount, PckKeyProfile profile)
    {
        // Footer order: Asig1, the shorts 3 and 2, the XORed table offset, a zero int, the
        // 252-byte description, Asig2, a zero int, the entry count, then the two shorts again.
        bw.Write(profile.Asig1);
        bw.Write((short)3);
        bw.Write((short)2);
        bw.Write(fileTableOffset ^ profile.Key1);
        bw.Write(0);
        // The description is zero-padded to its fixed field. A longer text throws instead of being
        // cut.
        byte[] desc = Encoding.ASCII.GetBytes(Description);
        if (desc.Length > DescriptionFieldSize)
        {
            throw new InvalidDataException("PCK description is too long.");
        }
        var descriptionField = new byte[DescriptionFieldSize];
        Buffer.BlockCopy(desc, 0, descriptionField, 0, desc.Length);
        bw.Write(descriptionField);
        bw.Write(profile.Asig2);
        bw.Write(0);
        bw.Write(entryCount);
        bw.Write((short)3);
        bw.Write((short)2);
    }

    internal static void ValidatePath(string path, Encoding gbk)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new InvalidDataException("Empty PCK path.");
        // Rooted paths are rejected, as are paths that leave the source folder through a ..
        // segment.
        if (Path.IsPathRooted(path) || path.StartsWith(@"..\", StringComparison.Ordinal) || path.Contains(@"\..\", StringComparison.Ordinal))
            throw new InvalidDataException("Unsafe PCK path: " + path);
        if (gbk.GetByteCount(path) > 260)
            throw new InvalidDataException("PCK path is longer than 260 GBK bytes: " + path);
    }

    internal static byte[] Compress(byte[] data)
    {
        // The compressor is disposed before ToArray so that its final block and zlib trailer are
        // in the buffer.
        if (data.Length == 0) return data;
        using var output = new MemoryStream();
        using (var zlib = new System.IO.Compression.ZLibStream(output, System.IO.Compression.CompressionLevel.SmallestSize, leaveOpen: true))
            zlib.Write(data, 0, data.Length);
        return output.ToArray();
    }
}
