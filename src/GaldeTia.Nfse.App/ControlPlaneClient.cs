/*
 * Sends the desktop app's requests to a central server for licence checks and provisioning, Pix
 * charges, fiscal-rule manifests and client backup snapshots. Every method that posts or queries
 * an endpoint first builds an absolute http or https address from the caller's base URL through
 * TryBuildUri, and returns null without sending anything when that fails. All calls share one
 * HttpClient whose timeout and user agent are set in the constructor. Rule updates take two calls
 * in order: CheckRulesAsync fetches a manifest and makes its download link absolute, then
 * DownloadRulesAsync fetches the package and keeps it only when its SHA-256 matches the manifest.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;

namespace GaldeTia.Nfse.App;

/// <summary>
/// DownloadUrl may arrive relative and is made absolute by CheckRulesAsync; Sha256 is compared
/// without regard to case against the hex digest of the downloaded file.
/// </summary>
public sealed record FiscalRulesManifest(
    string Version,
    DateOnly EffectiveFrom,
    string SourceRelease,
    string DownloadUrl,
    string Sha256,
    bool Mandatory);

/// <summary>
/// Action is "get" or "save" as set by the two public snapshot methods, and State is filled only
/// for "save".
/// </summary>
public sealed record ClientSnapshotRequest(
    string Action,
    string Cnpj,
    string LicenseKey,
    string DeviceId,
    string AppVersion,
    JsonObject? State = null);

public sealed record ClientSnapshotResponse(
    bool Found,
    DateTime? UpdatedAt,
    JsonElement? State,
    string? Message);

public sealed class ControlPlaneClient
{
    private readonly HttpClient _httpClient;

    /// <summary>
    /// A supplied client is changed too, and HttpClient throws InvalidOperationException when
    /// Timeout or headers are changed after it has sent a request, so a passed client must be
    /// unused.
    /// </summary>
    public ControlPlaneClient(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? new HttpClient();
        _httpClient.Timeout = TimeSpan.FromSeconds(20);
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("GaldeTia-Nfse/0.1");
    }

    public async Task<LicenseCheckResponse?> CheckLicenseAsync(string baseUrl, LicenseCheckRequest request,
        CancellationToken cancellationToken = default)
    {
        if (!TryBuildUri(baseUrl, "/api/nfse/license/check", out var uri)) return null;
        // Unlike the other calls, the body is read whatever the status code, so error responses
        // are parsed as LicenseCheckResponse and a body that is not JSON makes ReadFromJsonAsync
        // throw.
        using var response = await _httpClient.PostAsJsonAsync(uri, request, cancellationToken);
        return await response.Content.ReadFromJsonAsync<LicenseCheckResponse>(cancellationToken: cancellationToken);
    }

    public async Task<LicenseProvisionResponse?> ProvisionLicenseAsync(string baseUrl, LicenseProvisionRequest request,
        CancellationToken cancellationToken = default)
    {
        if (!TryBuildUri(baseUrl, "/api/nfse/license/provision", out var uri)) return null;
        using var response = await _httpClient.PostAsJsonAsync(uri, request, cancellationToken);
        // Null here covers both an invalid base URL and a rejected request, so callers cannot tell
        // them apart.
        return response.IsSuccessStatusCode
            ? await response.Content.ReadFromJsonAsync<LicenseProvisionResponse>(cancellationToken: cancellationToken)
            : null;
    }

    public async Task<PixChargeResponse?> CreatePixChargeAsync(string baseUrl, PixChargeRequest request,
        CancellationToken cancellationToken = default)
    {
        if (!TryBuildUri(baseUrl, "/api/nfse/billing/pix", out var uri)) return null;
        using var response = await _httpClient.PostAsJsonAsync(uri, request, cancellationToken);
        return response.IsSuccessStatusCode
            ? await response.Content.ReadFromJsonAsync<PixChargeResponse>(cancellationToken: cancellationToken)
            : null;
    }

    public async Task<FiscalRulesManifest?> CheckRulesAsync(string baseUrl, string currentVersion,
        CancellationToken cancellationToken = default)
    {
        // The version is escaped so characters such as & or spaces cannot break the query string.
        if (!TryBuildUri(baseUrl, "/api/nfse/rules/manifest?current=" + Uri.EscapeDataString(currentVersion), out var uri)) return null;
        using var response = await _httpClient.GetAsync(uri, cancellationToken);
        if (!response.IsSuccessStatusCode) return null;
        var manifest = await response.Content.ReadFromJsonAsync<FiscalRulesManifest>(cancellationToken: cancellationToken);
        if (manifest is not null && Uri.TryCreate(manifest.DownloadUrl, UriKind.RelativeOrAbsolute, out var downloadUri)
            && downloadUri is not null && !downloadUri.IsAbsoluteUri && Uri.TryCreate(baseUrl.TrimEnd('/') + "/", UriKind.Absolute, out var publicBaseUri))
        {
            manifest = manifest with { DownloadUrl = new Uri(publicBaseUri, downloadUri).ToString() };
        }
        return manifest;
    }

    public async Task<string> DownloadRulesAsync(FiscalRulesManifest manifest, string destinationDirectory,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(destinationDirectory);
        // A unique temporary name keeps parallel downloads apart and keeps a partial file from
        // appearing under the final name.
        var temporaryPath = Path.Combine(destinationDirectory, $"rules-{Guid.NewGuid():N}.tmp");
        var finalPath = Path.Combine(destinationDirectory, $"rules-{manifest.Version}.json");
        // These using blocks end before hashing, so the file is fully written and closed when it
        // is reopened.
        await using (var source = await _httpClient.GetStreamAsync(manifest.DownloadUrl, cancellationToken))
        await using (var destination = File.Create(temporaryPath))
            await source.CopyToAsync(destination, cancellationToken);

        string actual;
        await using (var file = File.OpenRead(temporaryPath))
        {
            // ToHexString yields uppercase hex, hence the case-insensitive comparison below.
            actual = Convert.ToHexString(await SHA256.HashDataAsync(file, cancellationToken));
        }
        if (!actual.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(temporaryPath);
            throw new InvalidDataException("O pacote de regras fiscais não passou na validação SHA-256.");
        }
        // Overwriting replaces an earlier package with the same version.
        File.Move(temporaryPath, finalPath, overwrite: true);
        return finalPath;
    }

    public Task<ClientSnapshotResponse?> GetClientSnapshotAsync(string baseUrl, string cnpj,
        string licenseKey, string deviceId, string appVersion,
        CancellationToken cancellationToken = default)
        => SendSnapshotAsync(baseUrl, new ClientSnapshotRequest("get", cnpj, licenseKey, deviceId, appVersion), cancellationToken);

    public Task<ClientSnapshotResponse?> SaveClientSnapshotAsync(string baseUrl, string cnpj,
        string licenseKey, string deviceId, string appVersion, JsonObject state,
        CancellationToken cancellationToken = default)
        => SendSnapshotAsync(baseUrl, new ClientSnapshotRequest("save", cnpj, licenseKey, deviceId, appVersion, state), cancellationToken);

    /// <summary>
    /// Both actions post to the same endpoint, and the server tells them apart by the Action field.
    /// </summary>
    private async Task<ClientSnapshotResponse?> SendSnapshotAsync(string baseUrl, ClientSnapshotRequest request,
        CancellationToken cancellationToken)
    {
        if (!TryBuildUri(baseUrl, "/api/nfse/backup/sync", out var uri)) return null;
        using var response = await _httpClient.PostAsJsonAsync(uri, request, cancellationToken);
        return response.IsSuccessStatusCode
            ? await response.Content.ReadFromJsonAsync<ClientSnapshotResponse>(cancellationToken: cancellationToken)
            : null;
    }

    private static bool TryBuildUri(string? baseUrl, string path, out Uri uri)
    {
        // A null base leaves only the relative path, which fails here, and the scheme check
        // rejects file, ftp and other non-web addresses.
        if (Uri.TryCreate(baseUrl?.TrimEnd('/') + path, UriKind.Absolute, out var candidate) && candidate is not null)
        {
            if (candidate.Scheme == Uri.UriSchemeHttps || candidate.Scheme == Uri.UriSchemeHttp)
            {
                uri = candidate;
                return true;
            }
        }

        uri = new Uri("https://invalid.local");
        return false;
    }
}
