/*
 * Sums up one run: all findings flattened in check order, and whether any result blocked or
 * warned.
 */
namespace Launcher.Security;

public sealed record LauncherSecurityReport(
    IReadOnlyList<SecurityCheckResult> Results)
{
    public IReadOnlyList<SecurityFinding> Findings =>
        Results.SelectMany(result => result.Findings).ToArray();

    public bool ShouldBlockLaunch =>
        Results.Any(result => result.HasBlockingFindings);

    public bool HasWarnings =>
        Results.Any(result => result.HasWarnings);
}
