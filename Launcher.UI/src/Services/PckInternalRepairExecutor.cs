/*
 * Applies a staged repair plan to the physical .pck file of one archive. Apply checks that the
 * manifest, plan and stage all name the same archive, resolves the .pck path inside the client
 * root, and matches each add or replace to its staged file by normalized internal path. It
 * converts the plan into PckCore delta operations in plan order. It then repacks a single-part
 * source-client archive and returns true, or writes a delta and returns false. The records at the
 * end carry the paths, sizes and hashes that both the stager and this executor read.
 */
using Launcher.Core;

namespace Launcher.UI.Services;

internal static class PckInternalRepairExecutor
{
    public static bool Apply(
        string clientRoot,
        PckArchiveManifest archive,
        PckInternalRepairPlan plan,
        PckInternalPayloadStageResult stage,
        PckCheckSnapshot? snapshot = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientRoot);
        ArgumentNullException.ThrowIfNull(archive);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(stage);

        if (!string.Equals(
                archive.Name,
                plan.ArchiveName,
                StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException(
                $"Archive/RepairPlan mismatch: {archive.Name} != {plan.ArchiveName}");
        }

        if (!string.Equals(
                archive.Name,
                stage.ArchiveName,
                StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException(
                $"Archive/Stage mismatch: {archive.Name} != {stage.ArchiveName}");
        }

        // The first manifest entry ending in ".pck" is taken as the archive; other entries are
        // ignored here.
        var physicalFile = archive.Files.FirstOrDefault(item =>
            item.Path.EndsWith(".pck", StringComparison.OrdinalIgnoreCase));
        if (physicalFile is null) {
            throw new InvalidDataException($"Для {archive.Name} отсутствует основной .pck.");
        }

        var root = Path.GetFullPath(clientRoot)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var archivePath = Path.GetFullPath(Path.Combine(
            root + Path.DirectorySeparatorChar,
            NormalizePhysicalPath(physicalFile.Path)));
        if (!archivePath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("PCK archive path вышел за пределы клиента.");
        }

        if (!File.Exists(archivePath)) {
            throw new FileNotFoundException($"PCK archive отсутствует: {archive.Name}", archivePath);
        }

        // Keyed by internal archive path, not download path; ToDictionary throws if two staged
        // files normalize to the same key, e.g. "Data/A.bin" and "data\a.bin".
        var stagedByPath = stage.Files.ToDictionary(
            item => NormalizeInternalPath(item.Operation.Path),
            StringComparer.OrdinalIgnoreCase);
        // With distinct keys, matching counts plus the lookups below mean every add or replace has
        // exactly one staged file and none are left over.
        var expectedStageCount = plan.Operations.Count(operation =>
            operation.Kind != PckInternalRepairOperationKind.Delete);
        if (stagedByPath.Count != expectedStageCount) {
            throw new InvalidDataException(
                $"Количество staged payload не совпало. " +
                $"Expected={expectedStageCount}, Actual={stagedByPath.Count}");
        }

        var operations = new List<PckCore.PckDeltaOperation>(plan.OperationCount);
        foreach (var operation in plan.Operations) {
            switch (operation.Kind) {
                case PckInternalRepairOperationKind.Add:
                case PckInternalRepairOperationKind.Replace:
                    var normalizedPath = NormalizeInternalPath(operation.Path);
                    if (!stagedByPath.TryGetValue(normalizedPath, out var staged)) {
                        throw new InvalidDataException(
                            $"Staged payload отсутствует: {operation.Path}");
                    }

                    // The staged file must still exist when the plan is applied, not just when it
                    // was staged.
                    if (!File.Exists(staged.LocalPath)) {
                        throw new FileNotFoundException(
                            $"Staged payload файл отсутствует: {operation.Path}",
                            staged.LocalPath);
                    }

                    operations.Add(new PckCore.PckDeltaOperation(
                        operation.Kind == PckInternalRepairOperationKind.Add
                            ? PckCore.PckDeltaOperationKind.Add
                            : PckCore.PckDeltaOperationKind.Replace,
                        operation.Path,
                        staged.LocalPath,
                        operation.Size,
                        operation.Sha256));
                    break;

                case PckInternalRepairOperationKind.Delete:
                    operations.Add(new PckCore.PckDeltaOperation(
                        PckCore.PckDeltaOperationKind.Delete,
                        operation.Path));
                    break;

                default:
                    throw new InvalidDataException(
                        $"Неизвестная Repair операция: {operation.Kind}");
            }
        }

        // With a snapshot, the profile and part count come from it and the archive is not opened
        // here.
        var readable = snapshot is null ? LauncherPckPrivateProfile.OpenReadable(archivePath) : null;
        var profile = snapshot?.Profile ?? readable!.Profile;
        // Repacking is only tried for one-part archives with the SourceClient profile;
        // NotSupportedException falls back to the delta writer, while any other exception
        // propagates.
        if ((snapshot?.Parts.Count ?? readable!.Info.PartCount) == 1
            && string.Equals(profile.Name, LauncherPckPrivateProfile.SourceClient.Name, StringComparison.OrdinalIgnoreCase)) {
            try {
                PckArchiveCompactor.RepackSinglePart(archivePath, profile, operations, snapshot);
                return true;
            }
            catch (NotSupportedException) {
            }
        }

        // The delta writer receives the archive's own profile plus the Server profile, and the
        // snapshot's ValidateSource only when a snapshot was given.
        PckCore.PckDeltaWriter.Apply(
            archivePath,
            profile,
            LauncherPckPrivateProfile.Server,
            operations,
            snapshot is null ? null : snapshot.ValidateSource);
        // false tells the caller that a delta was written instead of a repack.
        return false;
    }

    /// <summary>
    /// Leading separators are stripped so Path.Combine does not treat the path as rooted, e.g.
    /// "/data/x.pck" becomes "data\x.pck" on Windows.
    /// </summary>
    private static string NormalizePhysicalPath(string path)
    {
        return path
            .Replace('/', Path.DirectorySeparatorChar)
            .Replace('\\', Path.DirectorySeparatorChar)
            .TrimStart(Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Lookup key form, e.g. "\Data\A.BIN/" becomes "data/a.bin".
    /// </summary>
    private static string NormalizeInternalPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) {
            throw new InvalidDataException("Пустой внутренний PCK path.");
        }

        return path
            .Replace('\\', '/')
            .Trim('/')
            .ToLowerInvariant();
    }
}

/// <summary>
/// The counts are recomputed from Operations on every access.
/// </summary>
internal sealed record PckInternalRepairPlan(
    string ArchiveName,
    IReadOnlyList<PckInternalRepairOperation> Operations)
{
    public int AddCount => Operations.Count(item => item.Kind == PckInternalRepairOperationKind.Add);
    public int ReplaceCount => Operations.Count(item => item.Kind == PckInternalRepairOperationKind.Replace);
    public int DeleteCount => Operations.Count(item => item.Kind == PckInternalRepairOperationKind.Delete);
    public int OperationCount => Operations.Count;
    /// <summary>
    /// Matches the total that StageAsync computes, since it also leaves out deletes.
    /// </summary>
    public long DownloadBytes => Operations
        .Where(item => item.Kind != PckInternalRepairOperationKind.Delete)
        .Sum(item => item.Size);
    public bool IsEmpty => Operations.Count == 0;
}

/// <summary>
/// Deletes use only Kind and Path; Size, Sha256 and DownloadPath apply to adds and replaces.
/// </summary>
internal sealed record PckInternalRepairOperation(
    PckInternalRepairOperationKind Kind,
    string Path,
    long Size,
    string Sha256,
    string DownloadPath);
