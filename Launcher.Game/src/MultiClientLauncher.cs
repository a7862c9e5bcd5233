/*
 * Starts game clients for a validated set of enabled accounts. If no enabled account has
 * credentials, it starts one client with no account override. Otherwise it starts one client per
 * credentialed account in list order, each through LaunchAdmission, waiting the configured delay between consecutive starts. It
 * returns every started client together with the delay used.
 */
using Launcher.Core;

namespace Launcher.Game;

public static class MultiClientLauncher
{
    public static async Task<MultiClientLaunchResult> StartAsync(
        LauncherConfig config,
        MultiLaunchOptions options,
        CancellationToken cancellationToken = default,
        IProgress<string>? admissionProgress = null)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();

        var enabled = options.Accounts.Where(account => account.Enabled).ToList();
        AccountCapacityPolicy.ValidateCount(enabled.Count);

        foreach (var account in enabled)
        {
            bool hasUserName = !string.IsNullOrWhiteSpace(account.UserName);
            bool hasPassword = !string.IsNullOrWhiteSpace(account.Password);
            // A profile with only one of user name and password fails the whole call before any
            // client starts.
            if (hasUserName != hasPassword)
                throw new InvalidOperationException(
                    $"Профиль '{account.Name}': логин и пароль должны быть заполнены одновременно.");
        }

        // Enabled profiles with both fields blank pass the check above but are left out here.
        var credentialAccounts = enabled.Where(account => account.HasCredentials).ToList();
        var launched = new List<GameLaunchResult>();

        if (credentialAccounts.Count == 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            launched.Add(await LaunchAdmission.StartAsync(
                config, () => GameLauncher.Start(config, null, options.RenderNoFocus), admissionProgress, cancellationToken));
            return new MultiClientLaunchResult(launched, options.DelaySeconds);
        }

        for (int index = 0; index < credentialAccounts.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var account = credentialAccounts[index];
            launched.Add(await LaunchAdmission.StartAsync(
                config, () => GameLauncher.Start(config, account, options.RenderNoFocus), admissionProgress, cancellationToken));

            // No delay follows the last start, so three accounts at 2 seconds wait 4 seconds in
            // total.
            if (index + 1 < credentialAccounts.Count)
                await Task.Delay(TimeSpan.FromSeconds(options.DelaySeconds), cancellationToken);
        }

        return new MultiClientLaunchResult(launched, options.DelaySeconds);
    }
}
