/*
 * Writes a version 3 archive through PckMultipartWriteStream, so data past the PCK size limit
 * spills into PKX and PKX1 part files. Every offset in the table is measured from the start of the
 * PCK part. The layout matches the single-file version 3 packer: a header with a size placeholder,
 * compressed-if-smaller payloads, XOR-prefixed table records and a footer, followed by patching
 * the size. All parts are written under temporary names and renamed only after the stream is
 * closed, and any failure deletes every temporary part and every part already renamed.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace PckCore;

public static class PckPackerV3Multipart
{
    private const int EntrySizeV3 = 288;
    private const int DescriptionFieldSize = 252;
    private const string Description =
        "Angelica File Package, Perfect World Co. Ltd. 2002~2008. All Rights Reserved.\r\nCreated by WinPCK v1.33.0.2";

    public static void PackV3(
        string sourceDirectory,
        string outputPck,
        PckKeyProfile profile,
        IProgress<PckPackProgress>? progress = null)
    {
        string source = Path.GetFullPath(sourceDirectory);
        string output = Path.GetFullPath(outputPck);
        if (!Directory.Exists(source))
        {
            throw new DirectoryNotFoundException("Source folder not found: " + source);
        }

        // All three final names are checked up front, because any of them may be produced even
        // though PKX parts appear only for large archives.
        string outputPkx = Path.ChangeExtension(output, ".pkx");
        string outputPkx1 = Path.ChangeExtension(output, ".pkx1");
        if (File.Exists(output) || File.Exists(outputPkx) || File.Exists(outputPkx1))
        {
            throw new IOException("One or more output archive parts already exist.");
        }

        string? outputDir = Path.GetDirectoryName(output);
        if (!string.IsNullOrEmpty(outputDir))
        {
            Directory.CreateDirectory(outputDir);
        }

        // The temporary names mirror how the stream names its parts. For D:\out\data.pck the
        // stream gets D:\out\data.tmp.pck, and Path.ChangeExtension gives data.tmp.pkx and
        // data.tmp.pkx1, exactly the files it creates.
        string tempPck = Path.Combine(outputDir ?? string.Empty,
            Path.GetFileNameWithoutExtension(output) + ".tmp.pck");
        string tempPkx = Path.ChangeExtension(tempPck, ".pkx");
        string tempPkx1 = Path.ChangeExtension(tempPck, ".pkx1");
        // Stale temporary parts are deleted because the stream opens each part with CreateNew.
        DeleteIfExists(tempPck);
        DeleteIfExists(tempPkx);
        DeleteIfExists(tempPkx1);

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

        bool renamed = false;
        try
        {
            // Only the PCK part exists at first. PKX and PKX1 are created when writes pass their
            // boundaries.
            using (var stream = new PckMultipartWriteStream(tempPck))
            using (var bw = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            {
                bw.Write(profile.Fsig1);
                bw.Write(0L);
                bw.Write(profile.Fsig2);

                var entries = new List<PckArchiveEntry>(files.Length);
                int done = 0;
                int step = Math.Max(1, files.Length / 1000);
                foreach (string file in files)
                {
                    byte[] original = File.ReadAllBytes(file);
                    byte[] compressed = Compress(original);
                    byte[] payload = compressed.Length < original.Length ? compressed : original;

                    // This is the virtual offset, so a file stored past PckMaxSize gets an offset
                    // larger than the PCK part and is found in PKX by subtracting PckMaxSize.
                    long offset = stream.Position;
                    bw.Write(payload);

                    string relative = Path.GetRelativePath(source, file).Replace('/', '\\');
                    ValidatePath(relative, gbk);
                    entries.Add(new PckArchiveEntry(relative, offset, original.Length, payload.Length));

                    done++;
                    if (done == files.Length || done % step == 0)
                    {
                        progress?.Report(new PckPackProgress(done, files.Length, relative));
                    }
                }

                long fileTableOffset = stream.Position;
                foreach (PckArchiveEntry entry in entries)
                {
                    byte[] entryBytes = BuildEntryV3(entry, gbk);
                    byte[] compressed = Compress(entryBytes);
                    byte[] payload = compressed.Length < entryBytes.Length ? compressed : entryBytes;
                    bw.Write(payload.Length ^ profile.Key1);
                    bw.Write(payload.Length ^ profile.Key2);
                    bw.Write(payload);
                }

                WriteFooter(bw, fileTableOffset, entries.Count, profile);
                bw.Flush();

                long archiveSize = stream.Length;
                // Offset 4 always falls in the PCK part, so the size patch rewrites the first part
                // whatever the archive's size.
                stream.Seek(4, SeekOrigin.Begin);
                bw.Write(archiveSize);
                bw.Flush();
                // Flushes every open part before the parts are closed and renamed.
                stream.Flush();
            }

            // The renames run after the using block has closed every part. The PKX and PKX1
            // renames are skipped when the archive never reached those parts.
            File.Move(tempPck, output);
            renamed = true;
            if (File.Exists(tempPkx)) File.Move(tempPkx, outputPkx);
            if (File.Exists(tempPkx1)) File.Move(tempPkx1, outputPkx1);
        }
        catch
        {
            // Deleting all three temporary names covers a failure at any stage. A rename that
            // fails partway through also deletes the parts already renamed, since none of the
            // final names existed before.
            DeleteIfExists(tempPck);
            DeleteIfExists(tempPkx);
            DeleteIfExists(tempPkx1);
            if (renamed)
            {
                DeleteIfExists(output);
                DeleteIfExists(outputPkx);
                DeleteIfExists(outputPkx1);
            }
            throw;
        }
    }

    private static byte[] BuildEntryV3(PckArchiveEntry entry, Encoding gbk)
    {
        var result = new byte[EntrySizeV3];
        byte[] path = gbk.GetBytes(entry.Path);
        if (path.Length > 260)
        {
            throw new InvalidDataException("PCK path exceeds 260 GBK bytes: " + entry.Path);
        }

        Buffer.BlockCopy(path, 0, result, 0, path.Length);
        // Same 288-byte record as the single-file packer, with the path at 0 and the 64-bit
        // virtual offset at 264.
        BinaryPrimitives.WriteInt64LittleEndian(result.AsSpan(264, 8), entry.Offset);
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(272, 4), entry.Size);
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(276, 4), entry.CSize);
        return result;
    }

    private static void WriteFooter(BinaryWriter bw, long fileTableOffset, int count, PckKeyProfile profile)
    {
        bw.Write(profile.Asig1);
        bw.Write((short)3);
        bw.Write((short)2);
        // The full 64-bit table offset is XORed with Key1, so a table that lands in PKX or PKX1
        // can still be located.
        bw.Write(fileTableOffset ^ profile.Key1);
        bw.Write(0);
        byte[] desc = Encoding.ASCII.GetBytes(Description);
        byte[] field = new byte[DescriptionFieldSize];
        Buffer.BlockCopy(desc, 0, field, 0, desc.Length);
        bw.Write(field);
        bw.Write(profile.Asig2);
        bw.Write(0);
        bw.Write(count);
        bw.Write((short)3);
        bw.Write((short)2);
    }

    private static byte[] Compress(byte[] data)
    {
        // Empty data is returned unchanged, so an empty file is stored raw with both sizes 0.
        if (data.Length == 0) return data;
        using var output = new MemoryStream();
        using (var zlib = new ZLibStream(output, CompressionLevel.SmallestSize, leaveOpen: true))
            zlib.Write(data);
        return output.ToArray();
    }

    private static void ValidatePath(string path, Encoding gbk)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new InvalidDataException("Empty PCK path.");
        if (Path.IsPathRooted(path) || path.StartsWith(@"..\", StringComparison.Ordinal) ||
            path.Contains(@"\..\", StringComparison.Ordinal))
            throw new InvalidDataException("Unsafe PCK path: " + path);
        if (gbk.GetByteCount(path) > 260)
            throw new InvalidDataException("PCK path exceeds 260 GBK bytes: " + path);
    }

    /// <summary>
    /// Missing files are skipped, so this can be called for every part name whichever parts were
    /// actually created.
    /// </summary>
    private static void DeleteIfExists(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }
}
