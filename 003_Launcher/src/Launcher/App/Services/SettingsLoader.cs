using System.IO;
using Launcher.Core.Contracts;
using Launcher.Core.IO;

namespace Launcher.App.Services;

public static class SettingsLoader
{
    public const string FileName = "repository-settings.json";

    /// <summary>Reads the repository settings shipped beside the launcher's program and checks them.</summary>
    public static LauncherSettings Load()
    {
        var settings = JsonFiles.Read<LauncherSettings>(Path.Combine(AppContext.BaseDirectory, FileName));
        SettingsValidation.Validate(settings);
        return settings;
    }
}
