/*
 * Immutable result of checking a certificate, where the thumbprint and expiry may be absent.
 */
namespace GaldeTia.Nfse.App;

public sealed record CertificateInspectionResult(bool IsValid, string Message, string? Thumbprint, DateTime? NotAfter);
