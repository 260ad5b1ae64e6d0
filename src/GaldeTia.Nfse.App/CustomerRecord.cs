/*
 * Mutable customer entry with a new random Id per instance. Its text fields default to empty
 * strings rather than null.
 */
namespace GaldeTia.Nfse.App;

public sealed class CustomerRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Document { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Municipality { get; set; } = string.Empty;
    public string MunicipalRegistration { get; set; } = string.Empty;
}
