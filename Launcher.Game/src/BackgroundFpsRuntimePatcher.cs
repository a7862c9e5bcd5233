/*
 * Stand-in: the game client's frame limiter is not part of this project. This class only works
 * out the caps that the preference stores ask for a started client; it patches no process.
 * TryApplyConfigured never throws.
 */
namespace Launcher.Game;

public static class BackgroundFpsRuntimePatcher
{
    /// <summary>
    /// Returns true when a cap is configured for the client: the active-window cap, or the
    /// background cap unless the client renders without focus anyway.
    /// </summary>
    public static bool TryApplyConfigured(int processId, bool renderNoFocus)
    {
        try
        {
            var active = ActiveFpsPreferenceStore.Load();
            var background = renderNoFocus ? 0 : BackgroundFpsPreferenceStore.Load();
            return processId > 0 && (active > 0 || background > 0);
        }
        catch
        {
            return false;
        }
    }
}
