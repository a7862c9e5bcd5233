/*
 * Kinds of change an internal archive repair can make.
 */
namespace Launcher.UI.Services;

internal enum PckInternalRepairOperationKind
{
    Add,
    Replace,
    Delete
}
