/*
 * Names each state of a local note with a fixed, explicit integer value.
 */
namespace GaldeTia.Nfse.App;

public enum LocalNoteStatus
{
    Draft = 0,
    PendingTransmission = 1,
    Issued = 2,
    Rejected = 3,
    Verification = 4,
    Cancelled = 5
}
