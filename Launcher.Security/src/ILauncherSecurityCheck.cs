/*
 * Describes one pipeline step, whose returned findings decide whether the pipeline goes on to the
 * next check.
 */
namespace Launcher.Security;

public interface ILauncherSecurityCheck
{
    string Name { get; }

    SecurityCheckCategory Category { get; }

    Task<SecurityCheckResult> RunAsync(
        SecurityCheckContext context,
        CancellationToken cancellationToken = default);
}
