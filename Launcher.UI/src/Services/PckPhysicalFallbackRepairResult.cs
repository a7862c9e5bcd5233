/*
 * Holds an archive name, a file count and total bytes.
 */
namespace Launcher.UI.Services;

internal sealed record PckPhysicalFallbackRepairResult(
    string ArchiveName,
    int FileCount,
    long TotalBytes);
