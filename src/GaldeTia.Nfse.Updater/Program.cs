/*
 * Applies an update package to an installed application after the process that launched it has
 * exited, then starts the application again. Main reads paired command-line options and waits for
 * the given process id. It then extracts the zip into a fresh staging folder inside the target,
 * copies that folder over the target, and checks the installed executable's file version against
 * the expected one. On success it removes the failure marker and the package; an exception instead
 * writes the marker and, if the parent had exited, starts whatever executable is present. Exit
 * codes are 0 for success, 1 for failure and 2 for a missing option or a non-numeric pid.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

internal class Program
{
    private static int Main(string[] args)
    {
        // All six options are required; any missing one or a non-numeric pid returns 2 before
        // anything on disk is touched.
        var options = ParseOptions(args);
        if (!options.TryGetValue("--zip", out var packagePath)
            || !options.TryGetValue("--target", out var targetDirectory)
            || !options.TryGetValue("--pid", out var processIdText)
            || !options.TryGetValue("--start", out var applicationPath)
            || !options.TryGetValue("--expected-version", out var expectedVersion)
            || !options.TryGetValue("--failure-marker", out var failureMarkerPath)
            || !int.TryParse(processIdText, out var processId))
        {
            return 2;
        }

        // parentExited gates both the fallback launch and the package removal in the failure path,
        // so nothing is launched or deleted while the parent may still be running.
        var parentExited = false;
        var success = false;
        try
        {
            parentExited = WaitForParent(processId);
            if (!parentExited)
            {
                throw new TimeoutException("O emissor não encerrou dentro do tempo esperado.");
            }

            if (!File.Exists(packagePath))
            {
                throw new FileNotFoundException("Pacote de atualização não encontrado.", packagePath);
            }

            Directory.CreateDirectory(targetDirectory);
            // A per-run folder name such as staging- followed by 32 hex digits keeps leftovers
            // from an earlier run apart from this extraction.
            var stagingDirectory = Path.Combine(targetDirectory, "Updates",
                $"staging-{Guid.NewGuid():N}");
            Directory.CreateDirectory(stagingDirectory);
            try
            {
                using (var archive = ZipFile.OpenRead(packagePath))
                {
                    var hasApplication = false;
                    foreach (var entry in archive.Entries)
                    {
                        // Entries whose file name begins with the updater's name are skipped, so
                        // this program's own files in the target are not replaced while it runs.
                        if (entry.Name.StartsWith("GaldeTia.Nfse.Updater", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        if (entry.Name.Equals("GaldeTia.Nfse.App.exe", StringComparison.OrdinalIgnoreCase))
                        {
                            hasApplication = true;
                        }

                        // Each entry's path is resolved and must lie under the staging folder plus
                        // a trailing separator; an entry like ../x resolves outside it and aborts
                        // the whole update before anything reaches the target.
                        var destinationPath = Path.GetFullPath(Path.Combine(stagingDirectory, entry.FullName));
                        var staging = Path.GetFullPath(stagingDirectory).TrimEnd(Path.DirectorySeparatorChar)
                            + Path.DirectorySeparatorChar;
                        if (!destinationPath.StartsWith(staging, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("Pacote com caminho inválido.");
                        }

                        // Zip directory entries have an empty Name, so they only create folders.
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            Directory.CreateDirectory(destinationPath);
                        }
                        else
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath) ?? stagingDirectory);
                            entry.ExtractToFile(destinationPath, true);
                        }
                    }

                    // Copying to the target happens only after this check, so a package without
                    // the application executable leaves the target unchanged.
                    if (!hasApplication)
                    {
                        throw new InvalidDataException("O pacote não contém o emissor GaldeTia.");
                    }

                    CopyDirectory(stagingDirectory, targetDirectory);
                }
            }
            finally
            {
                // Errors while deleting the staging folder are swallowed so they never replace the
                // extraction result.
                try
                {
                    if (Directory.Exists(stagingDirectory))
                        Directory.Delete(stagingDirectory, true);
                }
                catch { }
            }

            // The version check is a prefix match: expected 1.4.2 accepts a FileVersion of
            // 1.4.2.0.
            var installedVersion = FileVersionInfo.GetVersionInfo(applicationPath).FileVersion ?? string.Empty;
            if (!installedVersion.StartsWith(expectedVersion, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    $"A versão instalada ({installedVersion}) não corresponde à versão esperada ({expectedVersion}).");
            }

            EnsureClientFolders();

            // Once this is set, a later exception from launching still writes a failure marker and
            // retries the launch, but Main returns 0 and the finally block keeps its hands off the
            // package.
            success = true;
            RemoveFile(failureMarkerPath);
            RemoveFile(packagePath);
            EnsureDesktopShortcut(targetDirectory, applicationPath);
            LaunchInstalledApp(applicationPath, targetDirectory);
        }
        catch (Exception ex)
        {
            WriteFailureMarker(failureMarkerPath, ex);
            // As a fallback, the executable currently in place, old or partly updated, is started
            // again so the user still has the application.
            if (parentExited && File.Exists(applicationPath))
            {
                EnsureDesktopShortcut(targetDirectory, applicationPath);
                try { LaunchInstalledApp(applicationPath, targetDirectory); } catch { }
            }
        }
        finally
        {
            // After a failure the package is deleted only if the parent had exited; a timeout
            // leaves it in place.
            if (!success && parentExited)
            {
                RemoveFile(packagePath);
            }
        }
        return success ? 0 : 1;
    }

    /// <summary>Aguarda o App encerrar. Devolve false se o timeout estourar (60s).</summary>
    private static bool WaitForParent(int processId)
    {
        // 120 polls at 500 ms give a limit of about 60 seconds. GetProcessById throws
        // ArgumentException when no process with that id is running, and that counts as exited.
        const int maxAttempts = 120;
        for (var iteration = 0; iteration < maxAttempts; iteration++)
        {
            try
            {
                using var parent = Process.GetProcessById(processId);
                if (parent.HasExited) return true;
            }
            catch (ArgumentException)
            {
                return true;
            }
            Thread.Sleep(500);
        }
        return false;
    }

    private static void EnsureClientFolders()
    {
        // Creates fixed folders for the application; CreateDirectory does nothing when they
        // already exist.
        Directory.CreateDirectory(@"C:\GaldeTia\Backup");
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (!string.IsNullOrWhiteSpace(desktop))
        {
            Directory.CreateDirectory(Path.Combine(desktop, "XML NFS-e"));
        }
    }

    internal static Dictionary<string, string> ParseOptions(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Arguments are read as key/value pairs with case-insensitive keys. A trailing unpaired
        // argument is ignored, and a repeated key keeps its last value, so --pid 1 --pid 2 gives
        // 2.
        for (var index = 0; index + 1 < args.Length; index += 2)
        {
            options[args[index]] = args[index + 1];
        }
        return options;
    }

    internal static void CopyDirectory(string source, string target)
    {
        // Destination paths are built by replacing the source path text with the target path; all
        // directories are created first, then every file is copied with overwrite.
        foreach (var directory in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(directory.Replace(source, target, StringComparison.OrdinalIgnoreCase));
        }

        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var destination = file.Replace(source, target, StringComparison.OrdinalIgnoreCase);
            Directory.CreateDirectory(Path.GetDirectoryName(destination) ?? target);
            File.Copy(file, destination, true);
        }
    }

    internal static void LaunchInstalledApp(string applicationPath, string targetDirectory)
    {
        // Shell execute starts the executable as a separate process with the target as working
        // directory, and the updater does not wait for it.
        Process.Start(new ProcessStartInfo
        {
            FileName = applicationPath,
            WorkingDirectory = targetDirectory,
            UseShellExecute = true
        });
    }

    internal static void WriteFailureMarker(string markerPath, Exception exception)
    {
        try
        {
            // The marker holds a UTC round-trip timestamp, a newline, then the exception message;
            // write errors are ignored so the failure path carries on.
            Directory.CreateDirectory(Path.GetDirectoryName(markerPath) ?? ".");
            File.WriteAllText(markerPath, $"{DateTimeOffset.UtcNow:O}\n{exception.Message}", Encoding.UTF8);
        }
        catch { }
    }

    internal static void RemoveFile(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }

    /// <summary>Cria o atalho do emissor na Área de Trabalho caso ainda não exista,
    /// usando o ProgID WScript.Shell.
    /// Falhas são silenciosas — esse atalho é opcional, não pode bloquear o update.</summary>
    internal static void EnsureDesktopShortcut(string applicationDirectory, string applicationPath)
    {
        try
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrWhiteSpace(desktop)) return;
            if (!File.Exists(applicationPath)) return;
            var shortcutPath = Path.Combine(desktop, "GaldeTia Emissor NFS-e.lnk");
            // An existing shortcut is left as it is, even if it points somewhere else.
            if (File.Exists(shortcutPath)) return;

            // WScript.Shell is created through late binding; if the ProgID is not registered, the
            // method returns without a shortcut.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) return;
            var shell = Activator.CreateInstance(shellType);
            if (shell is null) return;
            try
            {
                Directory.CreateDirectory(desktop);
                dynamic shortcut = shellType.InvokeMember(
                    "CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null,
                    shell, new object[] { shortcutPath })!;
                shortcut.TargetPath = applicationPath;
                shortcut.WorkingDirectory = applicationDirectory;
                shortcut.IconLocation = $"{applicationPath},0";
                shortcut.Description = "GaldeTia Emissor NFS-e";
                shortcut.Save();
                // Both COM objects are released explicitly; the shell's release sits in finally so
                // it runs even when creating or saving the shortcut throws.
                Marshal.FinalReleaseComObject(shortcut);
            }
            finally
            {
                Marshal.FinalReleaseComObject(shell);
            }
        }
        catch { }
    }
}
