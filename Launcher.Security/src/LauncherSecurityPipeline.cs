/*
 * Runs each check in registration order against one context and collects every result. The run
 * stops after the first result that has a Block finding, so later checks never run.
 */
namespace Launcher.Security;

public sealed class LauncherSecurityPipeline
{
    private readonly IReadOnlyList<ILauncherSecurityCheck> _checks;

    public LauncherSecurityPipeline(IEnumerable<ILauncherSecurityCheck> checks)
    {
        ArgumentNullException.ThrowIfNull(checks);
        // ToArray reads the sequence once, so a lazy source is not enumerated again on each run.
        _checks = checks.ToArray();
    }

    public async Task<LauncherSecurityReport> RunAsync(
        SecurityCheckContext context,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);

        var results = new List<SecurityCheckResult>();

        foreach (var check in _checks)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var result = await check.RunAsync(context, cancellationToken);
            results.Add(result);

            // The blocking result is added before the break, so the report still contains it.
            if (result.HasBlockingFindings)
            {
                break;
            }
        }

        return new LauncherSecurityReport(results);
    }
}
