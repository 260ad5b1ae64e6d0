/*
 * Immutable summary of one certificate: subject, issuer, thumbprint and expiry date.
 */
namespace GaldeTia.Nfse.App;

public sealed record CertificateChoice(string Subject, string Issuer, string Thumbprint, DateTime NotAfter);
