/*
 * Mutable catalog entry for a service with national and municipal codes, a description, a default
 * value and ISS settings. Its Id is random per instance.
 */
namespace GaldeTia.Nfse.App;

public sealed class ServiceRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string NationalTaxCode { get; set; } = string.Empty;
    public string NationalItem { get; set; } = string.Empty;
    public string NationalSubitem { get; set; } = string.Empty;
    public string NationalBreakdown { get; set; } = string.Empty;
    public string MunicipalCode { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal DefaultValue { get; set; }
    public decimal IssRate { get; set; }
    public bool RetainIss { get; set; }
    public bool IsDefault { get; set; }
}
