/*
 * Computes a tax preview for one service amount. ISS, IBS and CBS are each the given percentage of
 * the service value rounded to cents, and the net value subtracts only ISS. It also flags whether
 * IBS/CBS must be informed and picks the matching message.
 */
using GaldeTia.Nfse.App;

namespace GaldeTia.Nfse.Fiscal;

/// <summary>
/// Calcula a prévia dos tributos informativos que compõem a DPS pela versão 1.02:
/// ISS, IBS e CBS, indicando se IBS/CBS é exigido conforme a regra da data de competência.
/// </summary>
public sealed class FiscalPreviewService
{
    public const string CurrentRulesVersion = "2027.01";
    public const string CurrentRulesSource = "NFS-e Nacional / NT009 v1.02 / Anexos IBS-CBS";

    public TaxPreview Calculate(decimal serviceValue, decimal issRate, DateOnly competence, bool simpleNational, decimal ibsRate, decimal cbsRate)
    {
        // Rates are percentages; for example 33.33 at 5% gives 1.6665, rounded away from zero to
        // 1.67, and 1000.00 at 2.5% gives 25.00.
        var issValue = decimal.Round(serviceValue * issRate / 100m, 2, MidpointRounding.AwayFromZero);
        var ibsValue = decimal.Round(serviceValue * ibsRate / 100m, 2, MidpointRounding.AwayFromZero);
        var cbsValue = decimal.Round(serviceValue * cbsRate / 100m, 2, MidpointRounding.AwayFromZero);
        // Simples Nacional companies get the flag for any competence; other companies only from
        // January 2027 onward.
        var required = competence >= new DateOnly(2027, 1, 1) || simpleNational;
        var message = required
            ? "Informe IBS/CBS conforme ao código de classificação e à regra vigente."
            : "IBS/CBS pode ser preenchido conforme a regra vigente para a competência.";

        return new TaxPreview
        {
            ServiceValue = serviceValue,
            IssValue = issValue,
            IbsValue = ibsValue,
            CbsValue = cbsValue,
            NetValue = serviceValue - issValue,
            RulesVersion = CurrentRulesVersion,
            IbscbsRequired = required,
            RequirementMessage = message
        };
    }
}
