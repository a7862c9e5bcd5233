/*
 * Limits how many game accounts can be active at once. NormalizeSelection copies each profile and
 * leaves Enabled set only on the first ActiveLimit profiles that are enabled and have credentials.
 * ValidateCount rejects counts below zero or above that limit.
 */
namespace Launcher.Game;

public static class AccountCapacityPolicy
{
    public const int ActiveLimit = 3;
    public const int SupportedMaximum = 10;
    
    public static IReadOnlyList<GameAccountProfile> NormalizeSelection(
        IEnumerable<GameAccountProfile> profiles)
    {
        var selected = 0;
        return profiles
            .Select(
                profile => new GameAccountProfile
                {
                    Name = profile.Name,
                    UserName = profile.UserName,
                    Password = profile.Password,
                    Enabled =
                        profile.Enabled
                        && profile.HasCredentials
                        && ++selected <= ActiveLimit,
                })
            .ToArray();
    }

    public static void ValidateCount(int count)
    {
        if (count < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }
        if (count > ActiveLimit)
        {
            throw new InvalidOperationException(
                $"Сейчас можно использовать максимум {ActiveLimit} аккаунта(ов).");
        }
        if (count > SupportedMaximum)
        {
            throw new InvalidOperationException(
                $"Launcher поддерживает максимум {SupportedMaximum} аккаунтов.");
        }
    }
}
