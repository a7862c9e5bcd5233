/*
 * Declares the four outcomes of checking a client file and a positional record, compared by value,
 * that names one file to repair.
 */
namespace Launcher.Game;

public enum ClientFileState { Ok, Missing, SizeMismatch, HashMismatch }

public sealed record RepairPlanItem(
    string RelativePath,
    long Size,
    string Sha256,
    ClientFileState Reason
);
