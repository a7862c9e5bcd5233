/*
 * Holds the config and client root path shared by every check in a run.
 */
using Launcher.Core;

namespace Launcher.Security;

public sealed record SecurityCheckContext(
    LauncherConfig Config,
    string ClientRoot);
