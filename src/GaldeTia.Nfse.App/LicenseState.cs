/*
 * Holds license and plan state and starts on the free plan defaults until it is filled in. Status
 * is free text compared against known values.
 */
namespace GaldeTia.Nfse.App;

public sealed class LicenseState
{
    public string LicenseKey { get; set; } = string.Empty;
    public string Cnpj { get; set; } = string.Empty;
    public string PlanName { get; set; } = "Gratuito";
    public string PlanCode { get; set; } = "plano-inicial";
    public string PlanDescription { get; set; } = string.Empty;
    public decimal PlanPrice { get; set; } = 9.90M;
    public int PlanDurationDays { get; set; } = 31;
    public string Status { get; set; } = "free";
    public string Message { get; set; } = string.Empty;
    public DateTime? ValidUntil { get; set; }
    public DateTime? LastCheckedAt { get; set; }
    public bool PaidPlanActive { get; set; }

    /// <summary>
    /// Matches regardless of case, so "SUSPENDED" also counts; the default "free" and any other
    /// value are not suspended.
    /// </summary>
    public bool IsSuspended =>
        string.Equals(Status, "suspended", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Mantém o acesso operacional por até 15 dias após a última verificação
    /// da licença.
    /// </summary>
    public bool IsInGracePeriod =>
        LastCheckedAt.HasValue && DateTime.Now <= LastCheckedAt.Value.AddDays(15);
}
