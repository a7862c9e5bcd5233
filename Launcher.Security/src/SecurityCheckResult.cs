/*
 * Holds one check's findings. The result blocks if any finding has Block severity and warns if any
 * has Warning.
 */
namespace Launcher.Security;

public sealed record SecurityCheckResult(
    string CheckName,
    SecurityCheckCategory Category,
    IReadOnlyList<SecurityFinding> Findings)
{
    public bool HasBlockingFindings =>
        Findings.Any(finding => finding.Severity == SecurityFindingSeverity.Block);

    public bool HasWarnings =>
        Findings.Any(finding => finding.Severity == SecurityFindingSeverity.Warning);
}
