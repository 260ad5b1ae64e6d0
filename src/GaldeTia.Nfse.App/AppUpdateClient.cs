/*
 * Checks an update server for a newer release, downloads and verifies its package, and launches a
 * separate updater process. CheckAsync fetches the manifest and returns it only when its version
 * is newer than this assembly's and its download address resolves. The caller then passes that
 * manifest to DownloadAndVerifyAsync, which saves the zip and checks its SHA-256 digest, and hands
 * the returned path to StartUpdater. Both network methods resolve the base address through
 * ResolveBaseUrl and accept only HTTPS, or HTTP to this machine. IsUpdateSuppressed reports
 * whether a failure marker for a version was written within the last hour.
 */
using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace GaldeTia.Nfse.App;

/// <summary>
/// Manifesto versionado publicado pelo servidor de atualização. O cliente
/// consulta, baixa, verifica e delega a troca ao updater.
/// </summary>
public sealed record AppUpdateManifest(
    string ApplicationVersion,
    string DownloadUrl,
    string Sha256,
    bool RequiresRestart,
    string ReleaseNotes);

public sealed class AppUpdateClient
{
    /// <summary>
    /// Two clients with separate timeouts: 20 seconds for the small manifest and 10 minutes for the
    /// package body.
    /// </summary>
    private readonly HttpClient _manifestClient = CreateHttpClient(TimeSpan.FromSeconds(20));
    private readonly HttpClient _downloadClient = CreateHttpClient(TimeSpan.FromMinutes(10));

    public static string CurrentVersion => typeof(AppUpdateClient).Assembly.GetName().Version?.ToString(3) ?? "1.1.14";

    /// <summary>
    /// Returns null for an unusable base path, a non-success status, an unparsable version, a
    /// version not newer than the current one, or a rejected download address. Network failures,
    /// cancellation and malformed JSON surface as exceptions.
    /// </summary>
    public async Task<AppUpdateManifest?> CheckAsync(string baseUrl, CancellationToken cancellationToken = default)
    {
        var updateBaseUrl = ResolveBaseUrl(baseUrl);

        if (!TryBuildUri(updateBaseUrl, "/updates/manifest.json", out var uri))
        {
            return null;
        }

        // The millisecond timestamp makes each request URL unique, which together with the
        // no-cache headers keeps intermediate caches from serving a stale manifest.
        using var request = new HttpRequestMessage(HttpMethod.Get, new UriBuilder(uri)
        {
            Query = $"t={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}"
        }.Uri);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        request.Headers.Pragma.ParseAdd("no-cache");
        using var response = await _manifestClient.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        // Strips this three-byte prefix when it is present, so the JSON parser starts at the
        // document itself.
        var payloadStart = bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }) ? 3 : 0;
        var manifest = JsonSerializer.Deserialize<AppUpdateManifest>(bytes.AsSpan(payloadStart));
        if (manifest is null || !Version.TryParse(manifest.ApplicationVersion, out var remoteVersion))
        {
            return null;
        }

        // Version compares each part numerically, so a remote "1.1.9" is older than the current
        // "1.1.14" even though it sorts later as text.
        if (!Version.TryParse(CurrentVersion, out var currentVersion) || remoteVersion <= currentVersion)
        {
            return null;
        }

        // Validates the download address here as well, so a manifest is only returned when
        // DownloadAndVerifyAsync can resolve it.
        return TryBuildUri(updateBaseUrl, manifest.DownloadUrl, out _) ? manifest : null;
    }

    public static bool IsUpdateSuppressed(string updatesDirectory, string remoteVersion)
    {
        var failureMarker = Path.Combine(updatesDirectory, "update-failed-" + remoteVersion + ".txt");
        // For example, a marker written at 10:00 UTC suppresses that version until 11:00 UTC,
        // after which it is retried.
        return File.Exists(failureMarker) && File.GetLastWriteTimeUtc(failureMarker) > DateTime.UtcNow.AddHours(-1);
    }

    /// <summary>
    /// Streams the body straight to disk with ResponseHeadersRead instead of buffering it in
    /// memory, then hashes the saved file. Returns the zip path only when the digest matches.
    /// </summary>
    public async Task<string> DownloadAndVerifyAsync(
        string baseUrl,
        AppUpdateManifest manifest,
        string updatesDirectory,
        CancellationToken cancellationToken = default)
    {
        if (!TryBuildUri(ResolveBaseUrl(baseUrl), manifest.DownloadUrl, out var downloadUri))
        {
            throw new InvalidDataException("O endereço do pacote de atualização é inválido.");
        }

        Directory.CreateDirectory(updatesDirectory);
        // File.Create overwrites any earlier file with the same version name.
        var zipPath = Path.Combine(updatesDirectory, "GaldeTia-Nfse-" + manifest.ApplicationVersion + ".zip");

        // Remove a gravação parcial caso a rede falhe ou o digest diverja.
        try
        {
            using var response = await _downloadClient.GetAsync(downloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            // The block closes the destination before the file is reopened for hashing, so the
            // whole download is flushed and no write handle remains.
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var destination = File.Create(zipPath))
            {
                await source.CopyToAsync(destination, cancellationToken);
            }

            await using var package = File.OpenRead(zipPath);
            // ToHexString produces uppercase hex, and the comparison ignores case, so the manifest
            // may give the digest in lowercase.
            var actualSha256 = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(package, cancellationToken));
            if (!actualSha256.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("O pacote de atualização não passou na validação SHA-256.");
            }

            return zipPath;
        }
        catch
        {
            // The using declarations inside try are disposed before this runs, so the delete is
            // not blocked by them. Cleanup errors are swallowed so that the original exception is
            // the one rethrown.
            try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Inicia o updater sem deletar binários em uso. A aplicação deve encerrar
    /// em seguida para liberar os arquivos do diretório atual.
    /// </summary>
    public bool StartUpdater(
        string zipPath,
        string applicationDirectory,
        string expectedVersion,
        string failureMarker,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is honoured only before launch; once the process starts it can no longer be
        // stopped through the token.
        cancellationToken.ThrowIfCancellationRequested();

        var updaterPath = Path.Combine(applicationDirectory, "GaldeTia.Nfse.Updater.exe");
        var applicationPath = Path.Combine(applicationDirectory, "GaldeTia.Nfse.App.exe");
        // Returns false without starting anything when either executable is missing, and the
        // caller is left running.
        if (!File.Exists(updaterPath) || !File.Exists(applicationPath))
        {
            return false;
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = updaterPath,
            UseShellExecute = true,
            WorkingDirectory = applicationDirectory,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // Arguments are passed as name/value pairs through ArgumentList, which keeps each value,
        // including paths with spaces, a single argument.
        startInfo.ArgumentList.Add("--zip");
        startInfo.ArgumentList.Add(zipPath);
        startInfo.ArgumentList.Add("--target");
        startInfo.ArgumentList.Add(applicationDirectory);
        startInfo.ArgumentList.Add("--pid");
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
        startInfo.ArgumentList.Add("--start");
        startInfo.ArgumentList.Add(applicationPath);
        startInfo.ArgumentList.Add("--expected-version");
        startInfo.ArgumentList.Add(expectedVersion);
        startInfo.ArgumentList.Add("--failure-marker");
        startInfo.ArgumentList.Add(failureMarker);
        return Process.Start(startInfo) is not null;
    }

    private static bool TryBuildUri(string baseUrl, string pathOrUrl, out Uri uri)
    {
        if (Uri.TryCreate(pathOrUrl, UriKind.Absolute, out var absoluteUri)
            && (absoluteUri.Scheme == Uri.UriSchemeHttps || (absoluteUri.Scheme == Uri.UriSchemeHttp && absoluteUri.IsLoopback)))
        {
            uri = absoluteUri;
            return true;
        }

        if (Uri.TryCreate(baseUrl.TrimEnd('/') + "/", UriKind.Absolute, out var baseUri)
            && Uri.TryCreate(baseUri, pathOrUrl.TrimStart('/'), out var relativeUri)
            && (relativeUri.Scheme == Uri.UriSchemeHttps || (relativeUri.Scheme == Uri.UriSchemeHttp && relativeUri.IsLoopback)))
        {
            uri = relativeUri;
            return true;
        }

        // A placeholder is assigned only to satisfy the out parameter; callers must check the
        // return value.
        uri = new Uri("https://invalid.local");
        return false;
    }

    /// <summary>
    /// Normaliza o endereço informado ou recorre ao publicador oficial quando
    /// ele não é um endereço HTTPS válido (HTTP só vale para este computador).
    /// </summary>
    private static string ResolveBaseUrl(string baseUrl)
    {
        return Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri)
               && (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
               && !string.IsNullOrWhiteSpace(uri.Host)
            ? uri.GetLeftPart(UriPartial.Path).TrimEnd('/')
            : "https://updates.example";
    }

    private static HttpClient CreateHttpClient(TimeSpan timeout)
    {
        var client = new HttpClient { Timeout = timeout };
        // The User-Agent carries the current version on every request.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("GaldeTia-Nfse/" + CurrentVersion);
        return client;
    }
}
