/*
 * Health states a local installation can be reported in.
 */
namespace Launcher.Core.Contracts;

public enum InstallationHealth
{
    NotInstalled,
    Complete,
    UpdateRequired,
    Damaged,
    RecoveryRequired,
    WrongGameBuild
}
