/*
 * Rebuilds a single-part archive with the server profile. RepackSinglePart extracts the kept
 * entries, lays the Add and Replace payloads beside them (each checked by size and hash), packs
 * the folder again with the packer of the archive's own version, checks the result with
 * VerifyEquivalent and only then moves it over the old archive. A multipart archive, or a result
 * larger than MaxSinglePartSize, throws NotSupportedException and leaves the archive as it was.
 */
using System.Security.Cryptography;
using PckCore;

namespace Launcher.UI.Services;

internal static partial class PckArchiveCompactor
{
    public static void RepackSinglePart(
        string archivePath,
        PckKeyProfile profile,
        IReadOnlyList<PckDeltaOperation> operations,
        PckCheckSnapshot? snapshot)
    {
        // The work folder and output file lie beside the archive. DeleteWork clears them before
        // packing and again in the finally block, whether the repack succeeds or throws.
        string work = archivePath + ".repack";
        string output = archivePath + ".repack.pck";
        try
        {
            PckArchiveInfo info;
            IReadOnlyList<PckArchiveEntry> entries;
            // The source stream is disposed before extraction and the final move, so this stream
            // no longer holds the archive when it is replaced.
            using (var source = new PckArchiveStream(archivePath))
            {
                if (source.PartCount != 1)
                    throw new NotSupportedException("Пересборка multipart PCK не поддерживается.");
                info = PckReader.ReadInfo(archivePath, profile);
                entries = PckEntryReader.ReadEntries(archivePath, profile);
                snapshot?.ValidateSource(source.GetPartStamps(), entries);
            }

            // Every operation path, Delete included, is removed from the kept entries. A deleted
            // entry is simply not extracted, while Add and Replace payloads are written in below.
            var changed = operations.Select(operation => NormalizePath(operation.Path)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var kept = entries.Where(entry => !changed.Contains(NormalizePath(entry.Path))).ToArray();
            // Hashes from the snapshot are reused when one is given, and they are filtered against
            // the changed paths again. Without a snapshot, only the kept entries are hashed.
            var keptHashes = (snapshot?.SinglePartLegacyHashes ?? PckEntryHasher.ComputeAll(archivePath, kept))
                .Where(hash => !changed.Contains(NormalizePath(hash.Path)));
            var expected = keptHashes.ToDictionary(hash => NormalizePath(hash.Path), StringComparer.OrdinalIgnoreCase);

            DeleteWork(work, output);
            string contents = Path.Combine(work, "contents");
            PckExtractor.ExtractAll(archivePath, kept, contents);
            foreach (PckDeltaOperation operation in operations.Where(operation => operation.Kind != PckDeltaOperationKind.Delete))
            {
                byte[] data = File.ReadAllBytes(operation.PayloadPath!);
                string sha256 = Convert.ToHexString(SHA256.HashData(data));
                // Size is always compared, but the hash only when ExpectedSha256 is set. The
                // computed hash is recorded in expected either way, overriding any entry for that
                // path.
                if (data.Length != operation.ExpectedSize ||
                    (operation.ExpectedSha256 is not null && !string.Equals(sha256, operation.ExpectedSha256, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException("Файл изменения не совпадает: " + operation.Path);
                string target = Path.Combine(contents, NormalizePath(operation.Path).Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.WriteAllBytes(target, data);
                expected[NormalizePath(operation.Path)] = new PckEntryHash(operation.Path, data.Length, sha256);
            }

            // Version 2 archives use the V2 packer, and every other version goes to PackV3, both
            // with the server profile.
            if (info.Version == 2)
                PckPackerV2.PackV2(contents, output, LauncherPckPrivateProfile.Server);
            else
                PckPacker.PackV3(contents, output, LauncherPckPrivateProfile.Server);
            if (new FileInfo(output).Length > MaxSinglePartSize)
                throw new NotSupportedException("Пересобранный PCK больше одной части.");

            // The archive is replaced only after the packed output matches expected, which holds
            // the kept hashes plus each payload's size and hash.
            VerifyEquivalent(output, info.Version, expected);
            File.Move(output, archivePath, overwrite: true);
        }
        finally
        {
            DeleteWork(work, output);
        }
    }

    private static void DeleteWork(string work, string output)
    {
        if (Directory.Exists(work))
            Directory.Delete(work, true);
        if (File.Exists(output))
            File.Delete(output);
    }
}
