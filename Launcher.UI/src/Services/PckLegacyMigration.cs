/*
 * Brings a client's main .pck archive to the server profile in place. It resolves the first
 * manifest file ending in .pck under the client root, then opens it to detect its profile. If the
 * archive already uses the server profile, it returns without writing. A single-part source-client
 * archive is rewritten by applying an empty delta set toward the server profile and is re-read to
 * confirm its offsets. Compaction is then attempted, and the result reports both lengths and
 * whether each step happened.
 */
using PckCore;
using Launcher.Core;

namespace Launcher.UI.Services;

internal sealed record PckLegacyMigrationResult(
    bool Migrated,
    bool Compacted,
    string ArchivePath,
    long OriginalLength,
    long FinalLength);

internal static class PckLegacyMigration
{
    public static PckLegacyMigrationResult MigrateIfNeeded(
        string clientRoot,
        PckArchiveManifest archive)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientRoot);
        ArgumentNullException.ThrowIfNull(archive);

        // Only the first .pck entry is used; any other physical files in the manifest are ignored
        // here.
        PckArchivePhysicalFile file = archive.Files
            .FirstOrDefault(file => file.Path.EndsWith(
                ".pck",
                StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException(
                $"Для архива {archive.Name} не найден основной .pck.");
        string clientRootFull = Path.GetFullPath(clientRoot);
        string archivePath = Path.GetFullPath(
            Path.Combine(clientRootFull, NormalizePhysicalPath(file.Path)));

        // Appending a separator stops a sibling such as "C:\\Game2" from matching a root of
        // "C:\\Game".
        string rootPrefix = clientRootFull.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;

        // archivePath is already a full path, so this check compares the resolved final location
        // against the client root.
        if (!archivePath.StartsWith(
                rootPrefix,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "PCK migration path выходит за пределы клиента.");
        }

        if (!File.Exists(archivePath))
        {
            throw new FileNotFoundException(
                "PCK для legacy migration не найден.",
                archivePath);
        }

        PckReadableArchive readable =
            LauncherPckPrivateProfile.OpenReadable(archivePath);

        // The length is taken before any write, so the result can report the size before and
        // after.
        long originalLength = new FileInfo(archivePath).Length;

        if (string.Equals(
                readable.Profile.Name,
                LauncherPckPrivateProfile.Server.Name,
                StringComparison.OrdinalIgnoreCase))
        {
            // The archive is already on the server profile, so nothing is written and both lengths
            // are equal.
            return new PckLegacyMigrationResult(
                false,
                false,
                archivePath,
                originalLength,
                originalLength);
        }

        if (!string.Equals(
                readable.Profile.Name,
                LauncherPckPrivateProfile.SourceClient.Name,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "Неизвестный legacy profile: " + readable.Profile.Name);
        }

        // Multipart archives throw before anything is written.
        if (readable.Info.PartCount != 1)
        {
            throw new NotSupportedException(
                $"Legacy no-delta migration multipart пока не поддерживается. " +
                $"PartCount={readable.Info.PartCount}");
        }

        // With no operations, this call only carries the archive from its detected profile to the
        // server profile.
        PckDeltaWriter.Apply(
            archivePath,
            readable.Profile,
            LauncherPckPrivateProfile.Server,
            Array.Empty<PckDeltaOperation>());

        PckArchiveInfo after = PckReader.ReadInfo(
            archivePath,
            LauncherPckPrivateProfile.Server);

        // The rewritten file must read back with valid offsets under the server profile before the
        // migration is reported as successful.
        if (!after.OffsetValid)
        {
            throw new InvalidDataException(
                "Legacy PCK после пустой migration не читается server profile.");
        }

        bool compacted = false;

        // Any exception from compaction is caught and only sets Compacted to false. Migrated stays
        // true, and finalLength is whatever is on disk afterwards.
        try
        {
            PckArchiveCompactor.CompactServerArchive(archivePath);
            compacted = true;
        }
        catch
        {
            compacted = false;
        }

        long finalLength = new FileInfo(archivePath).Length;

        return new PckLegacyMigrationResult(
            true,
            compacted,
            archivePath,
            originalLength,
            finalLength);
    }

    private static string NormalizePhysicalPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidDataException("Пустой physical PCK path.");
        }

        // Both slash kinds become the platform separator and empty segments drop out. For example,
        // "/data//x.pck" yields "data" and "x.pck", which are recombined as a relative path.
        string[] parts =
            path.Replace('/', Path.DirectorySeparatorChar)
                .Replace('\\', Path.DirectorySeparatorChar)
                .TrimStart(Path.DirectorySeparatorChar)
                .Split(
                    Path.DirectorySeparatorChar,
                    StringSplitOptions.RemoveEmptyEntries);

        // Input made only of separators leaves no parts and is rejected the same way as dot
        // segments.
        if (parts.Length == 0 || parts.Any(part =>
                part is "." or ".."))
        {
            throw new InvalidDataException(
                "Некорректный physical PCK path: " + path);
        }

        return Path.Combine(parts);
    }
}
