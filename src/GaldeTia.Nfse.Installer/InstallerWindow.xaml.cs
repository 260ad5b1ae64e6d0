/*
 * Takes an install folder from the user, checks that it is not empty and that it sits on drive C,
 * then runs the installation on a worker thread. ExtractPayload unpacks the embedded zip resource
 * into that folder and refuses any entry that would land outside it. It then creates the backup
 * and XML folders and places the desktop shortcuts. Exceptions from any of these steps come back
 * through the await in Install_Click, which restores the controls and shows the message. On
 * success the handler can launch the installed executable, confirms, and closes the window.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace GaldeTia.Nfse.Installer;

public partial class InstallerWindow : Window
{
    public InstallerWindow()
    {
        InitializeComponent();
        // The default resolves to C:\GaldeTia\Nfse, which passes the drive check in Install_Click.
        InstallFolderTextBox.Text = Path.Combine("C:\\", "GaldeTia", "Nfse");
    }

    private void ChooseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Escolha a pasta do GaldeTia",
            Multiselect = false
        };

        // ShowDialog returns a nullable bool, and only true means a folder was chosen, so
        // cancelling leaves the text unchanged.
        if (dialog.ShowDialog(this) == true)
        {
            InstallFolderTextBox.Text = dialog.FolderName;
        }
    }

    /// <summary>
    /// The handler is async void, so its try/catch is the only place that handles failures,
    /// including those the await rethrows from the background extraction.
    /// </summary>
    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        var targetDirectory = InstallFolderTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(targetDirectory))
        {
            MessageBox.Show(
                "Escolha uma pasta de instalação.",
                "Instalação",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // A relative path is first resolved against the current directory. For example, "c:\apps"
        // has root "c:\" and matches ignoring case, while "D:\apps" or a UNC path is rejected.
        if (!string.Equals(Path.GetPathRoot(Path.GetFullPath(targetDirectory)), "C:\\", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(
                "O GaldeTia deve ser instalado na unidade C:. Escolha uma pasta dentro de C:\\.",
                "Instalação",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        try
        {
            // Disabling the button keeps a second install from starting while the first is
            // awaited.
            InstallButton.IsEnabled = false;
            InstallProgressBar.Visibility = Visibility.Visible;
            InstallStatusText.Text = "Preparando os arquivos...";

            // The extraction runs on the thread pool so the window stays responsive, so
            // ExtractPayload must not touch any controls.
            await Task.Run(() => ExtractPayload(targetDirectory));

            InstallProgressBar.Value = 100;
            InstallStatusText.Text = "Instalação concluída. Atalho criado na área de trabalho.";

            // IsChecked is nullable, and only an explicit true launches the app.
            if (OpenAfterInstallCheckBox.IsChecked == true)
            {
                // An exception from starting the process is reported through the same catch block
                // as an installation failure.
                Process.Start(new ProcessStartInfo
                {
                    FileName = Path.Combine(targetDirectory, "GaldeTia.Nfse.App.exe"),
                    WorkingDirectory = targetDirectory,
                    UseShellExecute = true
                });
            }

            MessageBox.Show(
                "O GaldeTia Emissor NFS-e foi instalado com sucesso.",
                "Instalação concluída",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // Closing the only window ends the application under WPF's default shutdown mode.
            Close();
        }
        catch (Exception ex)
        {
            // These lines restore the controls so the user can retry, and any files already
            // extracted are left in place.
            InstallButton.IsEnabled = true;
            InstallProgressBar.Visibility = Visibility.Collapsed;
            InstallStatusText.Text = "A instalação não foi concluída.";

            MessageBox.Show(
                $"Não foi possível instalar o aplicativo.\n\n{ex.Message}",
                "Erro na instalação",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private static void ExtractPayload(string targetDirectory)
    {
        // The path is normalised so that the prefix comparisons below work on absolute paths.
        targetDirectory = Path.GetFullPath(targetDirectory);
        Directory.CreateDirectory(targetDirectory);

        // A single trailing separator is added, so C:\GaldeTia\Nfse becomes "C:\GaldeTia\Nfse\"
        // and a sibling such as C:\GaldeTia\NfseOld\x fails the StartsWith check.
        var normalizedTarget = targetDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Manifest resource names carry a namespace prefix, so the first name ending in
        // Payload.zip is used.
        var resourceName = typeof(InstallerWindow).Assembly
            .GetManifestResourceNames()
            .FirstOrDefault(name => name.EndsWith("Payload.zip", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("O pacote do aplicativo não foi incorporado ao instalador.");

        using var payload = typeof(InstallerWindow).Assembly.GetManifestResourceStream(resourceName)
                            ?? throw new InvalidOperationException("Não foi possível abrir o pacote incorporado.");
        using var archive = new ZipArchive(payload, ZipArchiveMode.Read);

        foreach (var entry in archive.Entries)
        {
            // Combining the path and then resolving it collapses ".." segments, so an entry
            // "../x.dll" becomes C:\GaldeTia\x.dll and is rejected below.
            var destinationPath = Path.GetFullPath(Path.Combine(targetDirectory, entry.FullName));

            if (!destinationPath.StartsWith(normalizedTarget, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(destinationPath, targetDirectory, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("O pacote possui um caminho inválido.");
            }

            // An empty Name means the entry's full name ends in a separator, which marks a
            // directory entry.
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(destinationPath);
                continue;
            }

            // GetDirectoryName returns null only for a root path, in which case the target folder
            // is used instead.
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath) ?? targetDirectory);
            // Overwriting is enabled so that a reinstall replaces existing files.
            entry.ExtractToFile(destinationPath, true);
        }

        // The shortcut step runs after extraction because it requires the executable to exist.
        CreateClientFolders();
        CreateShortcut(targetDirectory);
    }

    private static void CreateClientFolders()
    {
        // This folder is fixed on drive C and does not depend on the chosen install folder.
        Directory.CreateDirectory("C:\\GaldeTia\\Backup");

        var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        if (string.IsNullOrWhiteSpace(desktopPath))
        {
            throw new InvalidOperationException("Não foi possível localizar a área de trabalho do Windows.");
        }

        Directory.CreateDirectory(Path.Combine(desktopPath, "XML NFS-e"));
    }

    private static void CreateShortcut(string targetDirectory)
    {
        var executablePath = Path.Combine(targetDirectory, "GaldeTia.Nfse.App.exe");

        // A missing executable throws, and Install_Click shows the message as a failed
        // installation.
        if (!File.Exists(executablePath))
        {
            throw new FileNotFoundException("O executável do emissor não foi encontrado.", executablePath);
        }

        // The list holds the user's desktop and the common desktop, drops empty paths, and removes
        // a duplicate when both are the same folder.
        var desktopPaths = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
            }
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase);

        // The WScript.Shell COM object is created late-bound from its ProgID.
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("O Windows não disponibilizou o criador de atalhos.");
        var shell = Activator.CreateInstance(shellType)
            ?? throw new InvalidOperationException("Não foi possível iniciar o criador de atalhos.");

        try
        {
            foreach (var desktopPath in desktopPaths)
            {
                // Only UnauthorizedAccessException is skipped for a single desktop, and any other
                // error aborts the whole step.
                try
                {
                    Directory.CreateDirectory(desktopPath);

                    var shortcutPath = Path.Combine(desktopPath, "GaldeTia Emissor NFS-e.lnk");
                    // InvokeMember is used because shell is typed as object, and the result is
                    // dynamic so its properties can be set by name.
                    dynamic shortcut = shellType.InvokeMember(
                        "CreateShortcut",
                        System.Reflection.BindingFlags.InvokeMethod,
                        null,
                        shell,
                        new object[] { shortcutPath })!;

                    shortcut.TargetPath = executablePath;
                    shortcut.WorkingDirectory = targetDirectory;
                    // The suffix ",0" selects the first icon embedded in the executable.
                    shortcut.IconLocation = executablePath + ",0";
                    shortcut.Description = "GaldeTia Emissor NFS-e";
                    shortcut.Save();
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
                }
                catch (UnauthorizedAccessException)
                {
                    // A área de trabalho pública pode estar protegida por Windows Defender Controlled Folder Access.
                    // A área de trabalho do próprio usuário continua sendo suficiente para a instalação.
                }
            }
        }
        finally
        {
            // The shell COM object is released even when a shortcut fails with an exception that
            // is not caught above.
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }
    }
}
