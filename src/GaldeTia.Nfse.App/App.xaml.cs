/*
 * Starts the WPF application by creating and showing the main window, and ends the process when
 * that window closes.
 */
using System.Windows;

namespace GaldeTia.Nfse.App;

public partial class App : System.Windows.Application
{
    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
