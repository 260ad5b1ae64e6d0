/*
 * Tax calculation result whose properties are set only at initialization: service, ISS, IBS, CBS
 * and net amounts, plus the IbscbsRequired flag and its message.
 */
using GaldeTia.Nfse.Fiscal;

namespace GaldeTia.Nfse.App;

public sealed class TaxPreview
{
    public string RulesVersion { get; init; } = FiscalPreviewService.CurrentRulesVersion;
    public decimal ServiceValue { get; init; }
    public decimal IssValue { get; init; }
    public decimal IbsValue { get; init; }
    public decimal CbsValue { get; init; }
    public decimal NetValue { get; init; }
    public bool IbscbsRequired { get; init; }
    public string RequirementMessage { get; init; } = string.Empty;
}
