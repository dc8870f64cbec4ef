using Launcher.Core.Contracts;

namespace Launcher.App.ViewModels;

public static class LauncherPresentation
{
    /// <summary>The German text of the health line; null means no manifest is available.</summary>
    public static string HealthText(InstallationHealth? health, bool exactGameBuild) => health switch
    {
        null => "Kein Packmanifest verfügbar",
        InstallationHealth.NotInstalled => "Nicht installiert",
        InstallationHealth.Complete => exactGameBuild ? "Vollständig" : "Vollständig · PZ-JAR weicht ab",
        InstallationHealth.UpdateRequired => "Update erforderlich",
        InstallationHealth.Damaged => "Beschädigt · Reparatur möglich",
        InstallationHealth.RecoveryRequired => "Wiederherstellung nötig",
        InstallationHealth.WrongGameBuild => "Falscher Project-Zomboid-Build",
        _ => health.Value.ToString()
    };
}
