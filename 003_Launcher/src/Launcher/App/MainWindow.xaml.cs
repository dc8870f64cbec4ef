using System.Windows;

namespace Launcher.App;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
