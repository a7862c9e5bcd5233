/*
 * Describes one issue a check reports, with a code, category, severity and message.
 */
namespace Launcher.Security;

public sealed record SecurityFinding(
    string Code,
    SecurityCheckCategory Category,
    SecurityFindingSeverity Severity,
    string Message);
