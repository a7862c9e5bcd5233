/*
 * Records for patch operations and for the summary of a written patch.
 */
namespace PckCore;

public enum PckDeltaOperationKind
{
    Add,
    Replace,
    Delete
}

/// <summary>
/// Optional members default to null or zero, so an operation can be built from Kind and Path alone.
/// </summary>
public sealed record PckDeltaOperation(
    PckDeltaOperationKind Kind,
    string Path,
    string? PayloadPath = null,
    long ExpectedSize = 0,
    string? ExpectedSha256 = null);

public sealed record PckDeltaWriteResult(
    string ArchivePath,
    int Version,
    int OriginalEntryCount,
    int FinalEntryCount,
    int Added,
    int Replaced,
    int Deleted,
    long OriginalLength,
    long FinalLength);
