/*
 * Declares immutable positional records that shape the requests and replies for license checks,
 * license provisioning and instant-payment charges.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GaldeTia.Nfse.App;

public sealed record LicenseCheckRequest(
    string Cnpj,
    string LicenseKey,
    string DeviceId,
    string AppVersion);

public sealed record LicenseProvisionRequest(
    string Cnpj,
    string DeviceId,
    string AppVersion);

public sealed record LicenseProvisionResponse(
    string LicenseKey,
    string Message);

/// <summary>
/// The trailing parameters carry defaults, so System.Text.Json fills any that a reply omits; a
/// reply without PlanPrice therefore gets the same starting price as the settings.
/// </summary>
public sealed record LicenseCheckResponse(
    bool Active,
    string PlanName,
    DateTime? ValidUntil,
    int FreeMonthlyLimit,
    string Message,
    string Status = "free",
    string PlanCode = "plano-inicial",
    string PlanDescription = "",
    decimal PlanPrice = CompanySettings.InitialPlanPrice,
    int PlanDurationDays = 31);

public sealed record PixChargeRequest(
    string Cnpj,
    string LicenseKey,
    decimal Amount,
    string Reference);

public sealed record PixChargeResponse(
    string Txid,
    string Status,
    string PixCopyPaste,
    string Message);
