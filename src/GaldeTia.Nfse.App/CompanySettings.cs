/*
 * Holds one company's settings as a mutable class whose public properties can each be read and
 * replaced freely. Every property starts from a default, so a new instance is usable before
 * anything is loaded: strings are empty or carry a fixed label instead of null, and only the two
 * optional dates begin as null. The plan price default comes from a constant that the license
 * check response also uses.
 */
using System.IO;

namespace GaldeTia.Nfse.App;

public sealed class CompanySettings
{
    public const string DefaultControlPlaneBaseUrl = "https://galdetia.com.br";
    public const string ProductRoot = @"C:\GaldeTia";
    /// <summary>
    /// Seeds MonthlyPlanPrice below and the PlanPrice default of the license check response, so
    /// changing it moves both.
    /// </summary>
    public const decimal InitialPlanPrice = 9.90m;

    /// <summary>
    /// Recomputed on every read from ProductRoot; BackupFolder does not start with this value but
    /// starts empty.
    /// </summary>
    public static string DefaultBackupFolder =>
        Path.Combine(ProductRoot, "Backup");

    public string Cnpj { get; set; } = string.Empty;
    public string LegalName { get; set; } = string.Empty;
    public string TradeName { get; set; } = string.Empty;
    public string EmissionMode { get; set; } = "Minha empresa";
    public string AccountantName { get; set; } = string.Empty;
    public string AccountantDocument { get; set; } = string.Empty;
    public string RepresentationStatus { get; set; } = "Não validada";
    public DateTime? RepresentationValidUntil { get; set; }
    public string MunicipalRegistration { get; set; } = string.Empty;
    public string Municipality { get; set; } = string.Empty;
    public string MunicipalityIbgeCode { get; set; } = string.Empty;
    public string TaxRegime { get; set; } = "Regime normal";
    public string SpecialTaxRegime { get; set; } = string.Empty;
    public bool SimpleNational { get; set; }
    public string Environment { get; set; } = "Produção restrita";
    public string DpsSeries { get; set; } = "1";
    /// <summary>
    /// Kept as an int starting at 1 with no range check here, while the series beside it is text.
    /// </summary>
    public int NextDpsNumber { get; set; } = 1;
    public string CertificateType { get; set; } = "A1 (.pfx)";
    public string CertificatePath { get; set; } = string.Empty;
    public string CertificateThumbprint { get; set; } = string.Empty;
    public DateTime? CertificateExpiresAt { get; set; }
    public string DefaultServiceCode { get; set; } = string.Empty;
    public string DefaultServiceItem { get; set; } = string.Empty;
    public string DefaultServiceSubitem { get; set; } = string.Empty;
    public string DefaultServiceBreakdown { get; set; } = string.Empty;
    public string DefaultMunicipalServiceCode { get; set; } = string.Empty;
    public string DefaultServiceDescription { get; set; } = string.Empty;
    public string DefaultCClassTrib { get; set; } = string.Empty;
    public string BackupFolder { get; set; } = string.Empty;
    public string ControlPlaneBaseUrl { get; set; } = DefaultControlPlaneBaseUrl;
    public decimal MonthlyPlanPrice { get; set; } = InitialPlanPrice;
    public decimal IssRate { get; set; }
    public decimal IbsRate { get; set; }
    public decimal CbsRate { get; set; }
}
