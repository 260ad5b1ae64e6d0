/*
 * Creates a desktop shortcut to the application executable through the Windows Script Host COM
 * object, at most once per desktop. It stops silently when the executable, the desktop folder, the
 * COM type or its instance is missing, or when the shortcut file already exists. Errors while
 * building the shortcut are swallowed, and the shell object is released in finally whether or not
 * creation succeeded.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace GaldeTia.Nfse.App;

internal static class DesktopShortcutService
{
    public static void Ensure(string applicationDirectory)
    {
        var targetPath = Path.Combine(applicationDirectory, "GaldeTia.Nfse.App.exe");
        // Without the executable in the given directory there is nothing valid to point the
        // shortcut at.
        if (!File.Exists(targetPath))
        {
            return;
        }

        var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (string.IsNullOrWhiteSpace(desktopPath))
        {
            return;
        }

        var shortcutPath = Path.Combine(desktopPath, "GaldeTia Emissor NFS-e.lnk");
        if (File.Exists(shortcutPath))
        {
            return; // não recria o atalho se o cliente já o tem
        }

        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType is null)
        {
            return;
        }

        var shell = Activator.CreateInstance(shellType);
        if (shell is null)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(desktopPath);
            // The shell is late-bound, so CreateShortcut is called through reflection and its
            // result is used as dynamic; nothing reaches disk until Save.
            dynamic shortcut = shellType.InvokeMember("CreateShortcut",
                System.Reflection.BindingFlags.InvokeMethod, null, shell, [shortcutPath])!;
            shortcut.TargetPath = targetPath;
            shortcut.WorkingDirectory = applicationDirectory;
            // The ",0" suffix selects the first icon resource embedded in the executable.
            shortcut.IconLocation = targetPath + ",0";
            shortcut.Description = "GaldeTia Emissor NFS-e";
            shortcut.Save();
            Marshal.FinalReleaseComObject(shortcut);
        }
        catch
        {
            // Falha ao criar atalho não impede o uso do aplicativo.
        }
        finally
        {
            Marshal.FinalReleaseComObject(shell);
        }
    }
}
