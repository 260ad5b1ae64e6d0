/*
 * Checks whether the service declarations (DPS) most recently numbered on this machine exist on
 * the national NFS-e portal, authenticating with the company's client certificate. The settings
 * are normalised and validated first. The certificate is then loaded from the current user's
 * Windows store or from a PKCS#12 file. The last used number and the next two are probed, and the
 * highest one the portal returns is reported with its access key. Validation and certificate
 * problems come back as an unfound result with a message, while HTTP or JSON failures propagate to
 * the caller.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace GaldeTia.Nfse.App;

public sealed record PortalDpsCheckResult(bool Found, int DpsNumber, string AccessKey, string Message);

public sealed class NfsePortalClient
{
    /// <summary>
    /// Makes the handler each check sends through; the client certificate is added to it.
    /// </summary>
    private readonly Func<HttpClientHandler> _createHandler;

    public NfsePortalClient(Func<HttpClientHandler>? createHandler = null)
    {
        _createHandler = createHandler ?? (() => new HttpClientHandler());
    }

    public async Task<PortalDpsCheckResult> CheckDpsAsync(CompanySettings settings, string certificatePassword, CancellationToken cancellationToken = default)
    {
        // Non-digits are stripped first, so a formatted code still parses; an empty or overflowing
        // value becomes 0 and is rejected below.
        var ibgeCode = int.TryParse(new string((settings.MunicipalityIbgeCode ?? string.Empty).Where(char.IsDigit).ToArray()), out var ibge) ? ibge : 0;
        var cnpj = new string((settings.Cnpj ?? string.Empty).Where(char.IsDigit).ToArray());
        // Unlike the other fields, the series is parsed without stripping, so any non-numeric text
        // yields -1 and fails the range check.
        var series = int.TryParse(settings.DpsSeries, out var dpsSeries) ? dpsSeries : -1;
        if (ibgeCode <= 0)
            return new PortalDpsCheckResult(false, 0, string.Empty, "O código IBGE do município não está configurado.");
        // A NextDpsNumber of 1 or less means nothing has been numbered locally yet, so there is
        // nothing to confirm.
        if (cnpj.Length != 14 || series < 0 || series > 99999 || settings.NextDpsNumber <= 1)
            return new PortalDpsCheckResult(false, 0, string.Empty, "Ainda não há uma numeração de DPS válida para conferir.");

        using var certificate = LoadCertificate(settings, certificatePassword);
        if (certificate is null)
            return new PortalDpsCheckResult(false, 0, string.Empty, "Certificado digital não disponível para consultar o Portal NFS-e.");

        // Only an exact, case-insensitive match of the production label selects production; any
        // other value targets the restricted environment.
        var baseUrl = string.Equals(settings.Environment, "Produção", StringComparison.OrdinalIgnoreCase)
            ? "https://sefin.nfse.gov.br/v2"
            : "https://sefin.producaorestrita.nfse.gov.br/v2";
        using var handler = _createHandler();
        handler.ClientCertificates.Add(certificate);
        // The 12-second timeout applies to each request, and an expiry surfaces as a cancellation
        // exception.
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(12) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("GaldeTia-Nfse/1.1.14");
        // With NextDpsNumber 10 the loop probes 9, 10 and 11, which covers the last used number
        // and two possible later ones.
        var firstCandidate = Math.Max(1, settings.NextDpsNumber - 1);
        var highestFound = 0;
        var highestAccessKey = string.Empty;
        for (var number = firstCandidate; number <= firstCandidate + 2; number++)
        {
            var dpsId = BuildDpsId(ibgeCode, cnpj, series, number);
            using var head = new HttpRequestMessage(HttpMethod.Head, $"{baseUrl}/dps/{dpsId}");
            using var headResponse = await client.SendAsync(head, cancellationToken);
            // A number is fetched with GET only after HEAD reports success.
            if (!headResponse.IsSuccessStatusCode)
                continue;
            using var getResponse = await client.GetAsync($"{baseUrl}/dps/{dpsId}", cancellationToken);
            if (!getResponse.IsSuccessStatusCode)
                continue;
            await using var stream = await getResponse.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            // A missing chaveAcesso property leaves the key empty but still counts the number as
            // found.
            var accessKey = document.RootElement.TryGetProperty("chaveAcesso", out var key) ? key.GetString() ?? string.Empty : string.Empty;
            if (number > highestFound)
            {
                highestFound = number;
                highestAccessKey = accessKey;
            }
        }

        return highestFound > 0
            ? new PortalDpsCheckResult(true, highestFound, highestAccessKey, $"DPS {highestFound} confirmada no Portal NFS-e.")
            : new PortalDpsCheckResult(false, 0, string.Empty, "Nenhuma das últimas DPS locais foi localizada no Portal NFS-e.");
    }

    /// <summary>
    /// The fixed-width padding gives a 45-character id; ibge 1234567, series 1 and number 42
    /// produce "DPS1234567" + "2" + the 14 CNPJ digits + "00001" + "000000000000042".
    /// </summary>
    private static string BuildDpsId(int ibgeCode, string cnpj, int series, int number)
        => $"DPS{ibgeCode:0000000}2{cnpj}{series:00000}{number:000000000000000}";

    private static X509Certificate2? LoadCertificate(CompanySettings settings, string? password)
    {
        // For this certificate type the password is ignored, and the match must carry a private
        // key so it can be used for client authentication.
        if (string.Equals(settings.CertificateType, "A3 (repositório do Windows)", StringComparison.OrdinalIgnoreCase))
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            return store.Certificates.Cast<X509Certificate2>()
                .FirstOrDefault(item => item.HasPrivateKey && string.Equals(item.Thumbprint, settings.CertificateThumbprint, StringComparison.OrdinalIgnoreCase));
        }
        // The file path needs an existing file and a non-empty password, otherwise null makes the
        // caller report the certificate as unavailable.
        if (string.IsNullOrWhiteSpace(settings.CertificatePath) ||
            !File.Exists(settings.CertificatePath) ||
            string.IsNullOrEmpty(password))
            return null;
        // EphemeralKeySet keeps the private key in memory instead of persisting it to the key
        // store.
        return X509CertificateLoader.LoadPkcs12(
            File.ReadAllBytes(settings.CertificatePath),
            password,
            X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);
    }
}
