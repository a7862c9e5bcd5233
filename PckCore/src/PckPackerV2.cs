/*
 * Writes a version 2 archive the same way as the version 3 packer: a temporary file of
 * compressed-if-smaller payloads, a file table, a footer, then a rename. Offsets and the archive
 * size are 32-bit instead. The header and footer signatures are fixed constants here rather than
 * values from the key profile, but Key1 and Key2 still mask the table lengths and the table
 * offset. Every file offset, the table offset and the final size are checked against
 * UInt32.MaxValue, and going past that range makes the pack fail with InvalidDataException,
 * leaving no output.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace PckCore;

public static class PckPackerV2
{
    /// <summary>
    /// Table records are 276 bytes: a 260-byte zero-padded GBK path followed directly by a 32-bit
    /// offset, the size and the compressed size.
    /// </summary>
    private const int EntrySizeV2 = 276;
    private const int DescriptionFieldSize = 252;
    private const int Fsig1 = unchecked((int)0x4DCA23EF);
    private const int Fsig2 = unchecked((int)0x56A089B7);
    private const int Asig1 = unchecked((int)0xFDFDFEEE);
    private const int Asig2 = unchecked((int)0xF00DBEEF);
    private const string Description = "Angelica File Package, Perfect World.";

    /// <summary>
    /// Throws before the temporary file is opened if the source folder is missing or empty, if the
    /// output lies inside the source folder, or if the output already exists.
    /// </summary>
    public static void PackV2(
        string sourceDirectory,
        string outputPck,
        PckKeyProfile profile,
        IProgress<PckPackProgress>? progress = null)
    {
        string source = Path.GetFullPath(sourceDirectory);
        if (!Directory.Exists(source))
        {
            throw new DirectoryNotFoundException("Source folder not found: " + source);
        }

        string output = Path.GetFullPath(outputPck);

        var sourceTrim = source.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar
        );

        // The single appended separator makes the prefix match only paths inside the folder, so a
        // sibling such as C:\res2.pck is accepted for source C:\res.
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

        // The temporary file sits beside the output, named as the output plus .tmp. A stale copy
        // is deleted so that CreateNew succeeds.
        string tempOutput = output + ".tmp";
        if (File.Exists(tempOutput))
        {
            File.Delete(tempOutput);
        }

        // Registering the provider makes code page 936 available. The exception fallbacks turn an
        // unencodable file name into an error.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Encoding gbk = Encoding.GetEncoding(936,
            EncoderFallback.ExceptionFallback,
            DecoderFallback.ExceptionFallback);

        string[] files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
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
                bw.Write(Fsig1);
                // Four-byte size placeholder, overwritten at offset 4 with the final length as a
                // uint.
                bw.Write(0u);
                bw.Write(Fsig2);

                var entries = new List<PckArchiveEntry>(files.Length);
                int written = 0;
                // Example: 10,000 files give a step of 10, so about 1,000 reports, and the last
                // file is always reported.
                int progressStep = Math.Max(1, files.Length / 1000);
                foreach (string file in files)
                {
                    byte[] original = File.ReadAllBytes(file);
                    byte[] compressed = Compress(original);
                    byte[] payload = compressed.Length < original.Length ? compressed : original;

                    long offset = fs.Position;
                    // The check runs before the payload is written, so a file is refused only if
                    // it would start past UInt32.MaxValue.
                    if (offset > uint.MaxValue)
                    {
                        throw new InvalidDataException("V2 archive exceeded UInt32 offset range.");
                    }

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
                // The footer stores this offset in 32 bits, so a table beginning past
                // UInt32.MaxValue stops the pack here.
                if (fileTableOffset > uint.MaxValue)
                {
                    throw new InvalidDataException("V2 FileTableOffset exceeded UInt32 range.");
                }

                foreach (PckArchiveEntry entry in entries)
                {
                    byte[] entryBytes = BuildEntryV2(entry, gbk);
                    byte[] compressed = Compress(entryBytes);
                    byte[] payload = compressed.Length < entryBytes.Length ? compressed : entryBytes;
                    // Each record's stored length is written XORed with Key1 and then with Key2,
                    // ahead of the record itself.
                    bw.Write(payload.Length ^ profile.Key1);
                    bw.Write(payload.Length ^ profile.Key2);
                    bw.Write(payload);
                }

                WriteFooterV2(bw, fileTableOffset, entries.Count, profile);
                bw.Flush();

                long archiveSize = fs.Length;
                // The header field is a uint, so a footer ending past UInt32.MaxValue fails the
                // pack.
                if (archiveSize > uint.MaxValue)
                {
                    throw new InvalidDataException("V2 archive exceeded UInt32 size range.");
                }

                // Offset 4 follows Fsig1, which is where the placeholder was written.
                fs.Seek(4, SeekOrigin.Begin);
                bw.Write(checked((uint)archiveSize));
                bw.Flush();
            }
        }
        catch
        {
            // Any exception, including the range checks above, deletes the partial temporary file
            // before rethrowing.
            if (File.Exists(tempOutput))
            {
                File.Delete(tempOutput);
            }
            throw;
        }

        // Runs after the FileStream is closed. File.Move without overwrite throws if the output
        // name has appeared in the meantime.
        File.Move(tempOutput, output);
    }

    internal static byte[] BuildEntryV2(PckArchiveEntry entry, Encoding gbk)
    {
        var result = new byte[EntrySizeV2];
        byte[] path = gbk.GetBytes(entry.Path);
        if (path.Length > 260)
        {
            throw new InvalidDataException("PCK path is longer than 260 GBK bytes: " + entry.Path);
        }

        Buffer.BlockCopy(path, 0, result, 0, path.Length);
        // The range is checked again here, so BuildEntryV2 rejects a negative or oversized offset
        // on its own.
        if (entry.Offset < 0 || entry.Offset > uint.MaxValue)
        {
            throw new InvalidDataException("V2 offset is outside UInt32 range: " + entry.Path);
        }

        // The offset begins at byte 260, right after the path field, whereas the 288-byte version
        // 3 record leaves a gap and starts it at 264.
        BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(260, 4), checked((uint)entry.Offset));
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(264, 4), entry.Size);
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(268, 4), entry.CSize);
        return result;
    }

    internal static void WriteFooterV2(
        BinaryWriter bw,
        long fileTableOffset,
        int entryCount,
        PckKeyProfile profile)
    {
        // Footer order: Asig1, the shorts 2 and 2, the XORed offset, a zero int, the 252-byte
        // description, Asig2, the entry count, then the two shorts again. Unlike version 3, there
        // is no zero int before the count.
        bw.Write(Asig1);
        bw.Write((short)2);
        bw.Write((short)2);
        // The checked cast throws OverflowException for an offset above UInt32.MaxValue. The XOR
        // with Key1 is then done in 32 bits.
        uint storedOffset = checked((uint)fileTableOffset) ^ (uint)profile.Key1;
        bw.Write(storedOffset);
        bw.Write(0);

        byte[] desc = Encoding.ASCII.GetBytes(Description);
        var descriptionField = new byte[DescriptionFieldSize];
        Buffer.BlockCopy(desc, 0, descriptionField, 0, desc.Length);
        bw.Write(descriptionField);

        bw.Write(Asig2);
        bw.Write(entryCount);
        bw.Write((short)2);
        bw.Write((short)2);
    }

    internal static void ValidatePath(string path, Encoding gbk)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidDataException("Empty PCK path.");
        }

        // Rooted paths are refused, as are paths that step out of the source folder with a leading
        // or embedded .. segment.
        if (Path.IsPathRooted(path) ||
            path.StartsWith(@"..\", StringComparison.Ordinal) ||
            path.Contains(@"\..\", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Unsafe PCK path: " + path);
        }

        if (gbk.GetByteCount(path) > 260)
        {
            throw new InvalidDataException("PCK path is longer than 260 GBK bytes: " + path);
        }
    }

    internal static byte[] Compress(byte[] data)
    {
        if (data.Length == 0)
        {
            return data;
        }

        using var output = new MemoryStream();
        // The compressor is disposed before ToArray so that the zlib trailer is included.
        using (var zlib = new ZLibStream(output, CompressionLevel.SmallestSize, leaveOpen: true))
        {
            zlib.Write(data, 0, data.Length);
        }

        return output.ToArray();
    }
}
