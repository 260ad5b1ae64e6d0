/*
 * Test helpers: a private home for the app's folders, the built programs of the solution, the
 * stand-in of stubs/ started on a free port, and handlers that send the fixed public hosts of the
 * clients to that stand-in.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace GaldeTia.Nfse.Tests;

internal static class TestHost
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "galdetia-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>Repository root and build configuration, read from tests/X/bin/Config/tfm/.</summary>
    public static readonly string RepositoryRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    public static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

    public static string Dotnet => Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";

    /// <summary>Local app data, desktop and the relative C:\GaldeTia folders all land under Root.</summary>
    [ModuleInitializer]
    internal static void UsePrivateHome()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.CurrentDirectory = Root;
    }

    public static string BuiltProgram(string projectDirectory, string assemblyName) =>
        Path.Combine(RepositoryRoot, projectDirectory, "bin", Configuration, "net10.0", assemblyName + ".dll");

    public static string NewFolder()
    {
        var folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static int RunDotnet(IEnumerable<string> arguments, string workingDirectory)
    {
        var startInfo = new ProcessStartInfo(Dotnet) { WorkingDirectory = workingDirectory, UseShellExecute = false };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo)!;
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>A PKCS#12 file whose subject carries the CNPJ, the way A1 certificates do.</summary>
    public static string CreatePfx(string cnpj, string password, DateTimeOffset notAfter)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN=EMPRESA TESTE:{cnpj}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(notAfter.AddYears(-1), notAfter);
        var path = Path.Combine(NewFolder(), "certificado.pfx");
        File.WriteAllBytes(path, certificate.Export(X509ContentType.Pfx, password));
        return path;
    }
}

/// <summary>The stand-in of stubs/, on a free port, over a copy of its data folder.</summary>
public sealed class StubServer : IDisposable
{
    private readonly Process _process;

    public StubServer()
    {
        DataPath = TestHost.NewFolder();
        var source = Path.Combine(TestHost.RepositoryRoot, "stubs", "GaldeTia.Nfse.Stubs", "data");
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(DataPath, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination);
        }

        using (var listener = new TcpListener(IPAddress.Loopback, 0))
        {
            listener.Start();
            BaseUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        }

        var startInfo = new ProcessStartInfo(TestHost.Dotnet) { UseShellExecute = false, RedirectStandardOutput = true };
        foreach (var argument in new[] { TestHost.BuiltProgram("stubs/GaldeTia.Nfse.Stubs", "GaldeTia.Nfse.Stubs"), "--urls", BaseUrl, "--data", DataPath })
            startInfo.ArgumentList.Add(argument);
        _process = Process.Start(startInfo)!;
        _process.BeginOutputReadLine();
        using var probe = new HttpClient();
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                probe.GetAsync(BaseUrl + "/updates/manifest.json").GetAwaiter().GetResult();
                return;
            }
            catch (HttpRequestException) when (attempt < 100 && !_process.HasExited)
            {
                Thread.Sleep(200);
            }
        }
    }

    public string BaseUrl { get; }
    public string DataPath { get; }

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.Dispose();
    }
}

[CollectionDefinition("stub")]
public sealed class StubCollection : ICollectionFixture<StubServer>;

/// <summary>
/// Sends every request to the stand-in, keeping path and query, and records the hosts asked for;
/// hosts listed as down fail as an unreachable server does.
/// </summary>
public sealed class StandInHandler(string baseUrl, params string[] downHosts) : HttpClientHandler
{
    public List<string> RequestedHosts { get; } = new();

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        RequestedHosts.Add(request.RequestUri!.Host);
        if (downHosts.Contains(request.RequestUri.Host))
            throw new HttpRequestException("Servidor indisponível.");
        request.RequestUri = new Uri(new Uri(baseUrl), request.RequestUri.PathAndQuery);
        return base.SendAsync(request, cancellationToken);
    }
}
