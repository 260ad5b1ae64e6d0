/*
 * Runs the built updater as a separate dotnet process and checks both its exit code and the files
 * it leaves behind. Packages are zips assembled from the test assembly's own file. Each run gets a
 * fresh target folder and a fresh working folder. The --pid option gets the id of a dotnet
 * --version process that has already finished. Exit code 0 means the package was installed, 1
 * means it was refused with a failure marker written, and 2 means a required option is missing.
 */
using System.Diagnostics;
using System.IO.Compression;

namespace GaldeTia.Nfse.Tests;

public sealed class UpdaterTests
{
    private static readonly string Updater = TestHost.BuiltProgram("src/GaldeTia.Nfse.Updater", "GaldeTia.Nfse.Updater");

    /// <summary>A managed assembly of file version 1.1.14 stands in for the app's executable.</summary>
    private static readonly string ApplicationBinary = typeof(UpdaterTests).Assembly.Location;

    /// <summary>
    /// Waiting for exit before returning guarantees the id belongs to a process that is no longer
    /// running.
    /// </summary>
    private static int ExitedProcessId()
    {
        using var process = Process.Start(new ProcessStartInfo(TestHost.Dotnet, "--version") { RedirectStandardOutput = true })!;
        process.WaitForExit();
        return process.Id;
    }

    /// <summary>
    /// Each tuple maps an entry name inside the zip to the file copied into it; every package gets
    /// its own folder, so the fixed file name never collides.
    /// </summary>
    private static string CreatePackage(params (string Name, string Source)[] entries)
    {
        var zipPath = Path.Combine(TestHost.NewFolder(), "GaldeTia-Nfse-1.1.14.zip");
        using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        foreach (var (name, source) in entries) archive.CreateEntryFromFile(source, name);
        return zipPath;
    }

    private static (int ExitCode, string Target, string Marker) Run(string zipPath, string expectedVersion)
    {
        var target = TestHost.NewFolder();
        // The marker lives under target/Updates and is named after the expected version, matching
        // the name AppUpdateClient.IsUpdateSuppressed is tested with.
        var marker = Path.Combine(target, "Updates", "update-failed-" + expectedVersion + ".txt");
        var exitCode = TestHost.RunDotnet(
        [
            Updater, "--zip", zipPath, "--target", target, "--pid", ExitedProcessId().ToString(),
            "--start", Path.Combine(target, "GaldeTia.Nfse.App.exe"), "--expected-version", expectedVersion,
            "--failure-marker", marker
        ], TestHost.NewFolder());
        return (exitCode, target, marker);
    }

    [Fact]
    public void InstallsPackageSkippingItsOwnFilesAndRemovesZip()
    {
        // All three entries copy the same file. The updater's own dll must be skipped, and the
        // nested pt-BR entry must keep its subfolder.
        var zipPath = CreatePackage(
            ("GaldeTia.Nfse.App.exe", ApplicationBinary),
            ("GaldeTia.Nfse.Updater.dll", ApplicationBinary),
            ("pt-BR/leia-me.txt", ApplicationBinary));

        var (exitCode, target, _) = Run(zipPath, "1.1.14");

        Assert.Equal(0, exitCode);
        Assert.True(File.Exists(Path.Combine(target, "GaldeTia.Nfse.App.exe")));
        Assert.True(File.Exists(Path.Combine(target, "pt-BR", "leia-me.txt")));
        Assert.False(File.Exists(Path.Combine(target, "GaldeTia.Nfse.Updater.dll")));
        Assert.False(File.Exists(zipPath));
    }

    [Theory]
    [InlineData("sem-emissor", "1.1.14")]
    [InlineData("versao-divergente", "9.9")]
    [InlineData("caminho-fora", "1.1.14")]
    public void RefusedPackageLeavesFailureMarker(string problem, string expectedVersion)
    {
        // Each case covers one refusal: no GaldeTia.Nfse.App.exe entry, an executable whose
        // version differs from the expected 9.9, or an entry that climbs out of the target with
        // "../".
        var zipPath = problem switch
        {
            "sem-emissor" => CreatePackage(("leia-me.txt", ApplicationBinary)),
            "caminho-fora" => CreatePackage(("GaldeTia.Nfse.App.exe", ApplicationBinary), ("../fora.txt", ApplicationBinary)),
            _ => CreatePackage(("GaldeTia.Nfse.App.exe", ApplicationBinary))
        };

        var (exitCode, target, marker) = Run(zipPath, expectedVersion);

        Assert.Equal(1, exitCode);
        Assert.True(File.Exists(marker));
        // The target's parent is Root, so a "../fora.txt" entry that escaped would land exactly
        // here.
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(target)!, "fora.txt")));
        Assert.False(File.Exists(zipPath));
        if (problem == "versao-divergente") Assert.Contains("9.9", File.ReadAllText(marker));
    }

    [Fact]
    public void MissingOptionExitsWithUsageCode()
    {
        // Only --zip and --target are given, so the updater is expected to stop with code 2 before
        // touching any package.
        Assert.Equal(2, TestHost.RunDotnet([Updater, "--zip", "pacote.zip", "--target", "."], TestHost.Root));
    }
}
