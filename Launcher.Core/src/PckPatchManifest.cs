/*
 * Parses and checks the launcher's download index and per-archive internal file lists from JSON.
 * LoadJson and LoadInternalJson deserialize with case-insensitive property names and then run
 * ValidateIndex or ValidateInternal, so a caller gets back either a checked object or an
 * InvalidDataException. Both validators share ValidatePath, which rejects rooted or
 * parent-escaping paths, and ValidateSha, which requires a 64-character hex digest. The validators
 * hold no state, and each check stops at the first bad entry.
 */
using System.Text.Json;

namespace Launcher.Core;

public sealed class PckPatchManifest
{
    public IReadOnlyList<PckArchiveManifest> Archives { get; init; } = Array.Empty<PckArchiveManifest>();
}

public sealed class PckArchiveManifest
{
    public string Name { get; init; } = string.Empty;
    public IReadOnlyList<PckArchivePhysicalFile> Files { get; init; } = Array.Empty<PckArchivePhysicalFile>();
    public string InternalManifestPath { get; init; } = string.Empty;
    public long InternalManifestSize { get; init; }
    public string InternalManifestSha256 { get; init; } = string.Empty;
    public int InternalFileCount { get; init; }
    public IReadOnlyList<PckPayloadBundle>? PayloadBundles { get; init; }
}

public sealed class PckInternalManifest
{
    public string ArchiveName { get; init; } = string.Empty;
    public IReadOnlyList<PckInternalFile> Files { get; init; } = Array.Empty<PckInternalFile>();
}

public sealed class PckInternalFile
{
    public string Path { get; init; } = string.Empty;
    public long Size { get; init; }
    public string Sha256 { get; init; } = string.Empty;
    public string DownloadPath { get; init; } = string.Empty;
}

public sealed class PckArchivePhysicalFile
{
    public string Path { get; init; } = string.Empty;
    public long Size { get; init; }
    public string Sha256 { get; init; } = string.Empty;
}

/// <summary>
/// PlanSha256 identifies the delta plan a bundle applies to; ValidateIndex allows only one bundle
/// per plan within an archive.
/// </summary>
public sealed record PckPayloadBundle(string PlanSha256, string Path, long Size, string Sha256);

public static class PckPatchManifestLoader
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    public static PckPatchManifest LoadJson(string json)
    {
        // A JSON literal null deserializes to null and is turned into InvalidDataException here,
        // while malformed JSON surfaces as the serializer's own JsonException.
        PckPatchManifest manifest = JsonSerializer.Deserialize<PckPatchManifest>(json, Options)
            ?? throw new InvalidDataException("PCK index пуст.");
        ValidateIndex(manifest);
        return manifest;
    }

    public static PckInternalManifest LoadInternalJson(string json)
    {
        PckInternalManifest manifest = JsonSerializer.Deserialize<PckInternalManifest>(json, Options)
            ?? throw new InvalidDataException("PCK internal manifest пуст.");
        ValidateInternal(manifest);
        return manifest;
    }

    public static void ValidateIndex(PckPatchManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // Archive names must be unique regardless of case, so "Data.pck" and "data.pck" count as
        // duplicates.
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        foreach (PckArchiveManifest archive in manifest.Archives)
        {
            if (string.IsNullOrWhiteSpace(archive.Name))
            {
                throw new InvalidDataException("PCK archive без имени.");
            }

            if (!names.Add(archive.Name))
            {
                throw new InvalidDataException($"Повторный PCK: {archive.Name}");
            }

            // Every archive needs at least one physical part, but an individual part may have size
            // zero.
            if (archive.Files is null || archive.Files.Count == 0)
            {
                throw new InvalidDataException($"Нет физических частей: {archive.Name}");
            }

            foreach (PckArchivePhysicalFile part in archive.Files)
            {
                ValidatePath(part.Path);
                if (part.Size < 0)
                {
                    throw new InvalidDataException($"Некорректный размер: {part.Path}");
                }

                ValidateSha(part.Sha256, part.Path);
            }

            ValidatePath(archive.InternalManifestPath);
            // Unlike physical parts, the internal manifest must be strictly larger than zero
            // bytes.
            if (archive.InternalManifestSize <= 0)
            {
                throw new InvalidDataException($"Некорректный размер internal manifest: {archive.Name}");
            }

            ValidateSha(archive.InternalManifestSha256, archive.InternalManifestPath);
            if (archive.InternalFileCount < 0)
            {
                throw new InvalidDataException($"Некорректный InternalFileCount: {archive.Name}");
            }

            // This set is created per archive, so the same plan hash may appear under two
            // different archives.
            HashSet<string> bundlePlanSha256 = new(StringComparer.OrdinalIgnoreCase);
            // A missing PayloadBundles list is treated as empty, so archives without delta bundles
            // pass.
            foreach (PckPayloadBundle bundle in archive.PayloadBundles ?? Array.Empty<PckPayloadBundle>())
            {
                ValidateSha(bundle.PlanSha256, archive.Name);
                ValidateSha(bundle.Sha256, archive.Name);
                ValidatePath(bundle.Path);
                // The generic path and hash checks above run first, so a bad hash or an escaping
                // path fails before these bundle-specific rules. After backslashes become slashes,
                // any empty, "." or ".." segment fails: "pck-bundles//x.zip" and
                // "pck-bundles/./x.zip" are rejected, while "pck-bundles/a/x.ZIP" passes because
                // only the extension ignores case.
                if (!bundlePlanSha256.Add(bundle.PlanSha256) ||
                    bundle.Size <= 0 ||
                    !bundle.Path.StartsWith("pck-bundles/", StringComparison.Ordinal) ||
                    !bundle.Path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ||
                    bundle.Path.Replace('\\', '/').Split('/').Any(static part => part is "" or "." or ".."))
                {
                    throw new InvalidDataException($"Некорректный пакет дельты PCK: {archive.Name}");
                }
            }
        }
    }

    public static void ValidateInternal(PckInternalManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (string.IsNullOrWhiteSpace(manifest.ArchiveName))
        {
            throw new InvalidDataException("ArchiveName отсутствует.");
        }

        HashSet<string> paths = new(StringComparer.OrdinalIgnoreCase);
        foreach (PckInternalFile file in manifest.Files)
        {
            ValidatePath(file.Path);
            // Uniqueness compares the raw strings without case, so "a/b" and "A/B" collide but
            // "a/b" and "a\b" do not.
            if (!paths.Add(file.Path))
            {
                throw new InvalidDataException($"Повторный внутренний файл: {file.Path}");
            }

            if (file.Size < 0)
            {
                throw new InvalidDataException($"Некорректный размер: {file.Path}");
            }

            ValidateSha(file.Sha256, file.Path);
            // DownloadPath is only shape-checked and may repeat across entries.
            ValidatePath(file.DownloadPath);
        }
    }

    private static void ValidatePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidDataException("Пустой Path.");
        }

        // Alternate separators become the platform's primary one, so on Windows "x/../y" splits
        // the same way as "x\..\y".
        string normalized = path.Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);
        if (System.IO.Path.IsPathRooted(normalized))
        {
            throw new InvalidDataException($"Абсолютный путь запрещён: {path}");
        }

        // Empty segments are dropped and a single "." is allowed; only ".." fails, so
        // "data/../../x" is rejected but "data/./x" passes.
        if (normalized
            .Split(System.IO.Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries)
            .Any(static part => part == ".."))
        {
            throw new InvalidDataException($"Недопустимый путь: {path}");
        }
    }

    private static void ValidateSha(string sha, string path)
    {
        // Upper- and lower-case hex are both accepted; the path argument only labels the error
        // message.
        if (string.IsNullOrWhiteSpace(sha) ||
            sha.Length != 64 ||
            !sha.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException($"Некорректный SHA-256: {path}");
        }
    }
}
