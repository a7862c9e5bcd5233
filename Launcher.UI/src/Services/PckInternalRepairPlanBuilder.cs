/*
 * Turns a check summary into a single repair plan. Missing files become Add operations, changed
 * files become Replace operations and extra paths become Delete operations, in that order. One
 * case-insensitive set of normalized paths is shared across all three passes, so each path can
 * appear in the plan only once. Any duplicate, empty or dot-segment path, or any incomplete
 * download entry, aborts the whole build with InvalidDataException.
 */
using Launcher.Core;

namespace Launcher.UI.Services;

internal static class PckInternalRepairPlanBuilder
{
    public static PckInternalRepairPlan Build(PckInternalCheckSummary check)
    {
        ArgumentNullException.ThrowIfNull(check);

        List<PckInternalRepairOperation> operations = [];
        // Shared by every pass. "A\\b.dds" and "a/b.dds" normalize to the same key, so a file
        // listed as both changed and extra is rejected instead of getting two operations.
        HashSet<string> usedPaths = new(StringComparer.OrdinalIgnoreCase);

        foreach (PckInternalFile file in check.MissingFiles)
        {
            AddDownloadOperation(
                operations,
                usedPaths,
                PckInternalRepairOperationKind.Add,
                file);
        }

        foreach (PckInternalFile file in check.ChangedFiles)
        {
            AddDownloadOperation(
                operations,
                usedPaths,
                PckInternalRepairOperationKind.Replace,
                file);
        }

        foreach (string path in check.ExtraPaths)
        {
            string normalized = NormalizePath(path);

            if (!usedPaths.Add(normalized))
            {
                throw new InvalidDataException(
                    "PCK RepairPlan содержит повторный путь: " + path);
            }

            // Delete operations carry size 0 and an empty hash and source because nothing is
            // downloaded. Extra paths get only the path checks, not the download checks.
            operations.Add(new PckInternalRepairOperation(
                PckInternalRepairOperationKind.Delete,
                path,
                0,
                string.Empty,
                string.Empty));
        }

        return new PckInternalRepairPlan(check.ArchiveName, operations);
    }

    private static void AddDownloadOperation(
        List<PckInternalRepairOperation> operations,
        HashSet<string> usedPaths,
        PckInternalRepairOperationKind kind,
        PckInternalFile file)
    {
        // A size of 0 is accepted; only negative sizes are rejected.
        if (file.Size < 0)
        {
            throw new InvalidDataException(
                "Некорректный размер PCK-файла: " + file.Path);
        }

        if (string.IsNullOrWhiteSpace(file.Sha256))
        {
            throw new InvalidDataException(
                "Для PCK-файла отсутствует SHA-256: " + file.Path);
        }

        if (string.IsNullOrWhiteSpace(file.DownloadPath))
        {
            throw new InvalidDataException(
                "Для PCK-файла отсутствует DownloadPath: " + file.Path);
        }

        string normalized = NormalizePath(file.Path);

        if (!usedPaths.Add(normalized))
        {
            throw new InvalidDataException(
                "PCK RepairPlan содержит повторный путь: " + file.Path);
        }

        // The plan keeps file.Path as given. The normalized form is used only for duplicate
        // detection.
        operations.Add(new PckInternalRepairOperation(
            kind,
            file.Path,
            file.Size,
            file.Sha256,
            file.DownloadPath));
    }

    private static string NormalizePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidDataException("PCK RepairPlan содержит пустой путь.");
        }

        // Example: "\\data\\x.dds\\" becomes "data/x.dds". A path made only of slashes trims to
        // empty and is caught below.
        string slashPath = path.Replace('\\', '/').Trim('/');

        if (string.IsNullOrWhiteSpace(slashPath))
        {
            throw new InvalidDataException("PCK RepairPlan содержит пустой путь.");
        }

        // Empty segments from doubled slashes are skipped here, so "a//b" passes and is returned
        // as is. Any "." or ".." segment is rejected.
        if (slashPath.Split(
                '/',
                StringSplitOptions.RemoveEmptyEntries)
            .Any(part => part is "." or ".."))
        {
            throw new InvalidDataException(
                "Некорректный внутренний PCK path: " + path);
        }

        return slashPath;
    }
}
