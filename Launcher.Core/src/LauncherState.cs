/*
 * Declares the launcher's status values, from idle through launching or error.
 */
namespace Launcher.Core;

public enum LauncherState
{
    Idle,
    Checking,
    Downloading,
    Repairing,
    UpdatingLauncher,
    Ready,
    Launching,
    Error,
    DownloadingPck,
    CheckingFiles,
    Updating,
    Applying
}
