using System.IO;
using System.Windows;
using Launcher.App.ViewModels;

namespace Launcher.App;

public partial class App : Application
{
    /// <summary>
    /// Started by the updater helper with --update-health-file PATH, the launcher writes PATH once
    /// its first refresh succeeded: that file is how the helper learns that the new build is healthy.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var index = Array.FindIndex(e.Args, value => value.Equals("--update-health-file", StringComparison.OrdinalIgnoreCase));
        var healthFile = index >= 0 && index + 1 < e.Args.Length ? e.Args[index + 1] : null;
        MainViewModel viewModel;
        try
        {
            viewModel = new MainViewModel();
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "Launcher kann nicht starten", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        MainWindow = new MainWindow { DataContext = viewModel };
        MainWindow.Show();
        if (await viewModel.InitializeAsync() && healthFile is not null)
            await File.WriteAllTextAsync(healthFile, DateTimeOffset.UtcNow.ToString("O"));
        await viewModel.CheckForSelfUpdateAsync();
    }
}
