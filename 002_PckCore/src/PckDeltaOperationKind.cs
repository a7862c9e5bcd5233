/*
 * Lists the three delta operations: Add, Replace and Delete.
 */
namespace PckCore;

public enum PckDeltaOperationKind
{
    Add,
    Replace,
    Delete
}
