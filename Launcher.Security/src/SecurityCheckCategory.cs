/*
 * Tags each check, result and finding with the area it belongs to.
 */
namespace Launcher.Security;

public enum SecurityCheckCategory
{
    ClientIntegrity,
    EnvironmentSoftware
}
