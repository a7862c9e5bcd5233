/*
 * Only Block stops the pipeline, Warning sets HasWarnings, and Information affects neither.
 */
namespace Launcher.Security;

public enum SecurityFindingSeverity
{
    Information,
    Warning,
    Block
}
