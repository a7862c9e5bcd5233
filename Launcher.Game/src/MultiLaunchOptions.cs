/*
 * Settings for a multi-client start; Validate requires a delay of 1 to 5 seconds and passes the
 * account count to AccountCapacityPolicy.
 */
namespace Launcher.Game;

public sealed class MultiLaunchOptions
{
    public IReadOnlyList<GameAccountProfile> Accounts { get; init; } =
        Array.Empty<GameAccountProfile>();

    /// <summary>
    /// The default of 2 seconds lies within the range Validate accepts.
    /// </summary>
    public int DelaySeconds { get; init; } = 2;

    public bool RenderNoFocus { get; init; }

    public void Validate()
    {
        if (DelaySeconds is < 1 or > 5)
            throw new ArgumentOutOfRangeException(
                nameof(DelaySeconds), "Задержка между клиентами должна быть от 1 до 5 секунд.");

        AccountCapacityPolicy.ValidateCount(Accounts.Count);
    }
}
