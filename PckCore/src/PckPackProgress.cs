/*
 * Progress record for packing: entries done, total count and current path.
 */
namespace PckCore;

public sealed record PckPackProgress(
    int Completed,
    int Total,
    string CurrentPath);
