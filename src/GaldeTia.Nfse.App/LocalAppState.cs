/*
 * Aggregates the locally kept company, customers, services, notes and license, and derives from
 * the notes whether the monthly free quota is used up.
 */
using GaldeTia.Nfse.Fiscal;

namespace GaldeTia.Nfse.App;

public sealed class LocalAppState
{
    public CompanySettings Company { get; set; } = new();
    public List<CustomerRecord> Customers { get; set; } = new();
    public List<ServiceRecord> Services { get; set; } = new();
    public List<NoteRecord> Notes { get; set; } = new();
    public LicenseState License { get; set; } = new();
    public int FreeMonthlyLimit { get; set; } = 5;
    public int MonthlyPaidUnlockCount { get; set; }
    public string FiscalRulesVersion { get; set; } = FiscalPreviewService.CurrentRulesVersion;
    public string FiscalRulesSource { get; set; } = "NT009 v1.02 / Anexos IBS-CBS";
    public DateTime FiscalRulesUpdatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// Counts notes created in the current local calendar month with Issued, Cancelled or
    /// Verification status, so cancelled notes still use quota. With a limit of 5, four issued and
    /// one cancelled this month make 5.
    /// </summary>
    public int AuthorizedThisMonth => Notes.Count(note =>
        note.CreatedAt.Year == DateTime.Now.Year &&
        note.CreatedAt.Month == DateTime.Now.Month &&
        note.Status is LocalNoteStatus.Issued or LocalNoteStatus.Cancelled or LocalNoteStatus.Verification);

    /// <summary>
    /// In that case payment is required unless the license has an active paid plan.
    /// </summary>
    public bool RequiresPayment =>
        AuthorizedThisMonth >= FreeMonthlyLimit && !License.PaidPlanActive;
}
