/*
 * Checks that the configured game client folder and executable are in place, through
 * ClientValidator, and reports a failure as a Block finding.
 */
using Launcher.Game;

namespace Launcher.Security;

public sealed class ClientIntegritySecurityCheck : ILauncherSecurityCheck
{
    public string Name => "Целостность клиента";

    public SecurityCheckCategory Category => SecurityCheckCategory.ClientIntegrity;

    public Task<SecurityCheckResult> RunAsync(
        SecurityCheckContext context,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        var validation = ClientValidator.Validate(context.Config);
        SecurityFinding[] findings = validation.IsValid
            ? []
            : [new SecurityFinding(
                "client-invalid",
                Category,
                SecurityFindingSeverity.Block,
                validation.ErrorMessage ?? "Игровой клиент не найден: " + validation.GameExecutablePath)];
        return Task.FromResult(new SecurityCheckResult(Name, Category, findings));
    }
}
