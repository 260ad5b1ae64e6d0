/*
 * Starts the WPF application from its own STA entry point and, at startup, creates the installer
 * window and shows it as the main window.
 */
using System;
using System.Windows;

namespace GaldeTia.Nfse.Installer;

public class App : Application
{
    [STAThread]
    public static void Main()
    {
        var app = new App();
        app.Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        MainWindow = new InstallerWindow();
        MainWindow.Show();
    }
}
