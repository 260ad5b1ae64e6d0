/*
 * Checks a company's signing certificate, either from a PKCS#12 file or from the current user's
 * personal Windows store, against a CNPJ. The match is loose: both the CNPJ and the certificate
 * subject are reduced to their digits, and the subject's digits must contain the CNPJ's digits. An
 * empty CNPJ accepts any certificate. Each inspection returns a success flag, a Portuguese message
 * for the user, the thumbprint and the expiry date.
 */
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace GaldeTia.Nfse.App;

public static class CertificateInspector
{
    public static CertificateInspectionResult InspectA1(string path, string password, string cnpj)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return new CertificateInspectionResult(false, "Selecione um arquivo .pfx existente.", string.Empty, null);
        }

        try
        {
            // EphemeralKeySet keeps the private key in memory rather than persisting it, and the
            // using disposes the certificate. A wrong password or an unreadable file throws
            // CryptographicException, which is caught below.
            using var certificate = X509CertificateLoader.LoadPkcs12FromFile(path, password, X509KeyStorageFlags.EphemeralKeySet);
            var normalizedCnpj = new string(cnpj.Where(char.IsDigit).ToArray());
            var normalizedSubject = new string(certificate.Subject.Where(char.IsDigit).ToArray());
            // Example: a CNPJ of "12.345.678/0001-90" becomes "12345678000190", which matches any
            // subject whose digits include that run, such as "CN=ACME:12345678000190".
            var cnpjMatches = string.IsNullOrWhiteSpace(normalizedCnpj)
                || normalizedSubject.Contains(normalizedCnpj, StringComparison.Ordinal);
            // Success needs the CNPJ match and a certificate that has not expired yet.
            var expired = certificate.NotAfter <= DateTime.Now;
            var expiresSoon = certificate.NotAfter <= DateTime.Now.AddDays(30);
            // A CNPJ mismatch takes priority over the expiry messages.
            var message = !cnpjMatches
                ? "O certificado foi carregado, mas o CNPJ informado não foi localizado no titular."
                : expired
                    ? $"O certificado venceu em {certificate.NotAfter:dd/MM/yyyy}. Renove-o para emitir."
                    : expiresSoon
                        ? $"Certificado válido, mas vence em {certificate.NotAfter:dd/MM/yyyy}. Renove em menos de 30 dias."
                        : $"Certificado válido até {certificate.NotAfter:dd/MM/yyyy}.";
            return new CertificateInspectionResult(cnpjMatches && !expired, message, certificate.Thumbprint ?? string.Empty, certificate.NotAfter);
        }
        catch (CryptographicException)
        {
            return new CertificateInspectionResult(false, "Não foi possível abrir o certificado. Confira o arquivo e a senha.", string.Empty, null);
        }
    }

    /// <summary>
    /// Lists only store certificates that hold a private key and match the CNPJ by digits, sorted
    /// with the soonest expiry first.
    /// </summary>
    public static IReadOnlyList<CertificateChoice> ListA3(string cnpj)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        var certificates = store.Certificates
            .Cast<X509Certificate2>()
            .Where(item => item.HasPrivateKey)
            .ToList();
        var normalizedCnpj = new string(cnpj.Where(char.IsDigit).ToArray());
        return certificates
            .Where(item => string.IsNullOrWhiteSpace(normalizedCnpj)
                || new string(item.Subject.Where(char.IsDigit).ToArray()).Contains(normalizedCnpj, StringComparison.Ordinal))
            .Select(item => new CertificateChoice(item.Subject, item.Issuer, item.Thumbprint ?? string.Empty, item.NotAfter))
            .OrderBy(item => item.NotAfter)
            .ToList();
    }

    /// <summary>
    /// Picks the first store certificate, in store order rather than by expiry, that has a private
    /// key, matches the thumbprint if one is given (case-insensitive) and matches the CNPJ. An
    /// expired pick is not a success.
    /// </summary>
    public static CertificateInspectionResult InspectA3(string cnpj, string? thumbprint = null)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        var certificates = store.Certificates
            .Cast<X509Certificate2>()
            .Where(item => item.HasPrivateKey)
            .ToList();
        var normalizedCnpj = new string(cnpj.Where(char.IsDigit).ToArray());
        var selected = certificates.FirstOrDefault(item =>
            (string.IsNullOrWhiteSpace(thumbprint) || string.Equals(item.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase))
            && (string.IsNullOrWhiteSpace(normalizedCnpj) || new string(item.Subject.Where(char.IsDigit).ToArray()).Contains(normalizedCnpj, StringComparison.Ordinal)));
        if (selected is null)
        {
            return new CertificateInspectionResult(false, "Nenhum certificado A3 com chave privada e CNPJ compatível foi encontrado no repositório do Windows.", string.Empty, null);
        }

        return selected.NotAfter <= DateTime.Now
            ? new CertificateInspectionResult(false, $"O certificado A3 venceu em {selected.NotAfter:dd/MM/yyyy}. Renove-o para emitir.", selected.Thumbprint ?? string.Empty, selected.NotAfter)
            : new CertificateInspectionResult(true, $"Certificado encontrado no repositório do Windows até {selected.NotAfter:dd/MM/yyyy}.", selected.Thumbprint ?? string.Empty, selected.NotAfter);
    }
}
