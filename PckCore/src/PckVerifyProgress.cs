/*
 * Progress record for verifying: entries checked, total count and current path.
 */
namespace PckCore;

public sealed record PckVerifyProgress(
    int Completed,
    int Total,
    string CurrentPath);
