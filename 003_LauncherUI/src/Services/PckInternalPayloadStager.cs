/*
 * Records for repair payloads staged as local files, each tied to its repair operation, with the
 * stage root and byte total.
 */
using System.Security.Cryptography;
using Launcher.Core;
using PckCore;

namespace Launcher.UI.Services;

internal sealed record PckStagedPayloadFile(
    PckInternalRepairOperation Operation,
    string LocalPath);

internal sealed record PckInternalPayloadStageResult(
    string ArchiveName,
    string StageRoot,
    IReadOnlyList<PckStagedPayloadFile> Files,
    long TotalBytes)
{
    public int FileCount => Files.Count;
}
