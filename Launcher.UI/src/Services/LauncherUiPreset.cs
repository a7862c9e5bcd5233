/*
 * Enum values follow declaration order: P720 is 0, P1080 is 1, P1440 is 2.
 */
namespace Launcher.UI.Services;

/// <summary>
/// Единый пресет интерфейса лаунчера.
/// </summary>
public enum LauncherUiPreset
{
    P720,

    P1080,

    P1440
}
