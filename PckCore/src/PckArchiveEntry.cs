/*
 * Immutable records for an archive's entry locations and sizes, its header fields, and part-file
 * stamps.
 */
namespace PckCore;

public sealed record PckArchiveEntry(
    string Path,
    long Offset,
    int Size,
    int CSize);

public sealed record PckArchiveInfo(
    string Path,
    int Version,
    int SubVersion,
    int PartCount,
    long LogicalSize,
    int EntryCount,
    long FileTableOffset,
    bool OffsetValid);

public sealed record PckArchivePartStamp(
    long Length,
    DateTime LastWriteTimeUtc)
{
    /// <summary>
    /// Reads the length and UTC last-write time from the open handle, so two stamps are unequal
    /// when either value changes.
    /// </summary>
    internal static PckArchivePartStamp Read(FileStream stream) => new(
        stream.Length,
        File.GetLastWriteTimeUtc(stream.SafeFileHandle));
}
