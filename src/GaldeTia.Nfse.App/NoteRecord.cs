/*
 * Mutable record of one locally kept note. It holds DPS numbering, customer and service details
 * copied as plain text, the tax amounts, a status, file paths and identifiers.
 */
using GaldeTia.Nfse.Fiscal;

namespace GaldeTia.Nfse.App;

public sealed class NoteRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public int DpsNumber { get; set; }
    public string DpsSeries { get; set; } = "1";
    public string DpsIdentifier { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerDocument { get; set; } = string.Empty;
    public string ServiceCode { get; set; } = string.Empty;
    public string ServiceDescription { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to today's local date and is stored separately from CreatedAt.
    /// </summary>
    public DateOnly Competence { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// Local creation time; LocalAppState uses its year and month to count notes against the
    /// monthly quota.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public decimal ServiceValue { get; set; }
    public decimal IssValue { get; set; }
    public decimal IbsValue { get; set; }
    public decimal CbsValue { get; set; }
    public decimal NetValue { get; set; }
    public LocalNoteStatus Status { get; set; }
    /// <summary>
    /// Takes the rules version in force when the instance is created, unless it is assigned.
    /// </summary>
    public string RulesVersion { get; set; } = FiscalPreviewService.CurrentRulesVersion;
    public string XmlPath { get; set; } = string.Empty;
    public string PdfPath { get; set; } = string.Empty;
    public string NfseNumber { get; set; } = string.Empty;
    public string AccessKey { get; set; } = string.Empty;
    public string LastMessage { get; set; } = string.Empty;
}
