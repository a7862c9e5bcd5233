/*
 * Applies Add, Replace and Delete operations to an archive in place. Apply reads the header and
 * entries with the source profile and checks every operation and payload before anything is
 * written. It then opens the archive through PckMultipartAppendStream, lets validateSource confirm
 * that the parts and entries are still the ones that were checked, and appends the new payloads
 * (zlib-compressed only when smaller), a new file table and a footer for the archive's own version
 * keyed with the target profile. The old table stays behind as unused bytes. Any failure before
 * Commit leaves the archive as it was, because the append stream rolls back on Dispose. With no
 * operations only the table and footer are rewritten, which moves an archive to another key
 * profile.
 */
using System.Security.Cryptography;
using System.Text;

namespace PckCore;

public static class PckDeltaWriter
{
    public static PckDeltaWriteResult Apply(
        string archivePath,
        PckKeyProfile sourceProfile,
        PckKeyProfile targetProfile,
        IReadOnlyList<PckDeltaOperation> operations,
        Action<IReadOnlyList<PckArchivePartStamp>, IReadOnlyList<PckArchiveEntry>>? validateSource = null)
    {
        ArgumentNullException.ThrowIfNull(operations);
        PckArchiveInfo info = PckReader.ReadInfo(archivePath, sourceProfile);
        IReadOnlyList<PckArchiveEntry> entries = PckEntryReader.ReadEntries(archivePath, sourceProfile);
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Encoding gbk = Encoding.GetEncoding(936, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);

        var present = entries.Select(entry => Key(entry.Path)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var payloads = new Dictionary<string, (PckDeltaOperation Operation, byte[] Data)>(StringComparer.OrdinalIgnoreCase);
        foreach (PckDeltaOperation operation in operations)
        {
            string key = Key(operation.Path);
            if (!seen.Add(key))
                throw new InvalidDataException("Повторная операция для пути: " + operation.Path);
            if ((operation.Kind == PckDeltaOperationKind.Add) == present.Contains(key))
                throw new InvalidDataException($"Операция {operation.Kind} не подходит к архиву: {operation.Path}");
            if (operation.Kind == PckDeltaOperationKind.Delete)
                continue;

            if (string.IsNullOrWhiteSpace(operation.PayloadPath) || !File.Exists(operation.PayloadPath))
                throw new FileNotFoundException("Файл изменения не найден: " + operation.Path, operation.PayloadPath);
            byte[] data = File.ReadAllBytes(operation.PayloadPath);
            if ((operation.ExpectedSize != 0 || operation.ExpectedSha256 is not null) && data.Length != operation.ExpectedSize)
                throw new InvalidDataException("Размер файла изменения не совпадает: " + operation.Path);
            if (operation.ExpectedSha256 is not null &&
                !string.Equals(Convert.ToHexString(SHA256.HashData(data)), operation.ExpectedSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("SHA-256 файла изменения не совпадает: " + operation.Path);
            PckPacker.ValidatePath(key, gbk);
            payloads[key] = (operation, data);
        }

        using var stream = new PckMultipartAppendStream(archivePath);
        validateSource?.Invoke(stream.GetPartStamps(), entries);
        long originalLength = stream.OriginalLength;

        // Kept entries stay in their order, a replaced one keeps its place and additions follow.
        var finalEntries = new List<PckArchiveEntry>(entries.Count + payloads.Count);
        int deleted = 0;
        foreach (PckArchiveEntry entry in entries)
        {
            string key = Key(entry.Path);
            if (payloads.TryGetValue(key, out var replacement))
                finalEntries.Add(AppendPayload(stream, key, replacement.Data, info.Version));
            else if (seen.Contains(key))
                deleted++;
            else
                finalEntries.Add(entry);
        }

        int added = 0;
        foreach ((string key, var addition) in payloads)
        {
            if (addition.Operation.Kind != PckDeltaOperationKind.Add)
                continue;
            finalEntries.Add(AppendPayload(stream, key, addition.Data, info.Version));
            added++;
        }

        long fileTableOffset = stream.Length;
        if (info.Version == 2 && fileTableOffset > uint.MaxValue)
            throw new InvalidDataException("V2 FileTableOffset exceeded UInt32 range.");

        using (var table = new MemoryStream())
        using (var bw = new BinaryWriter(table, Encoding.UTF8, leaveOpen: true))
        {
            foreach (PckArchiveEntry entry in finalEntries)
            {
                byte[] entryBytes = info.Version == 2
                    ? PckPackerV2.BuildEntryV2(entry, gbk)
                    : PckPacker.BuildEntryV3(entry, gbk);
                byte[] compressed = PckPacker.Compress(entryBytes);
                byte[] record = compressed.Length < entryBytes.Length ? compressed : entryBytes;
                bw.Write(record.Length ^ targetProfile.Key1);
                bw.Write(record.Length ^ targetProfile.Key2);
                bw.Write(record);
            }

            if (info.Version == 2)
                PckPackerV2.WriteFooterV2(bw, fileTableOffset, finalEntries.Count, targetProfile);
            else
                PckPacker.WriteFooterV3(bw, fileTableOffset, finalEntries.Count, targetProfile);
            bw.Flush();
            stream.Append(table.ToArray());
        }

        stream.UpdateArchiveSizeHeader(info.Version);
        stream.Commit();
        return new PckDeltaWriteResult(
            Path.GetFullPath(archivePath),
            info.Version,
            entries.Count,
            finalEntries.Count,
            added,
            payloads.Count - added,
            deleted,
            originalLength,
            stream.Length);
    }

    private static PckArchiveEntry AppendPayload(PckMultipartAppendStream stream, string path, byte[] data, int version)
    {
        byte[] compressed = PckPacker.Compress(data);
        byte[] payload = compressed.Length < data.Length ? compressed : data;
        long offset = stream.Length;
        if (version == 2 && offset > uint.MaxValue)
            throw new InvalidDataException("V2 archive exceeded UInt32 offset range.");
        stream.Append(payload);
        return new PckArchiveEntry(path, offset, data.Length, payload.Length);
    }

    /// <summary>Archive paths use backslashes; operations may come with either slash.</summary>
    private static string Key(string path) => path.Replace('/', '\\').Trim('\\');
}
