/*
 * Prepares app state for cloud sync and merges it back. Create serializes the state to a JSON tree
 * and removes the license, the certificate location and expiry, the backup folder, the
 * control-plane URL and note file paths. Restore deserializes remote state and refills those
 * values from the local state. Removal matches serialized property names exactly, and with no
 * naming policy those are the C# property names.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GaldeTia.Nfse.App;

public static class CloudStateSnapshot
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };

    public static JsonObject Create(LocalAppState state)
    {
        var snapshot = JsonSerializer.SerializeToNode(state, Options)?.AsObject() ?? new JsonObject();
        // Removes the license so it is never part of the snapshot.
        snapshot.Remove("License");
        if (snapshot["Company"] is JsonObject company)
        {
            company.Remove("CertificatePath");
            company.Remove("CertificateThumbprint");
            company.Remove("CertificateExpiresAt");
            company.Remove("BackupFolder");
            company.Remove("ControlPlaneBaseUrl");
        }

        if (snapshot["Notes"] is JsonArray notes)
        {
            foreach (var note in notes.OfType<JsonObject>())
            {
                note.Remove("XmlPath");
                note.Remove("PdfPath");
            }
        }

        return snapshot;
    }

    /// <summary>
    /// Returns null if the remote JSON deserializes to null. Otherwise it returns remote data with
    /// the machine-specific and license fields taken from localState.
    /// </summary>
    public static LocalAppState? Restore(JsonElement remoteState, LocalAppState localState)
    {
        var restored = JsonSerializer.Deserialize<LocalAppState>(remoteState.GetRawText(), Options);
        if (restored is null)
        {
            return null;
        }

        restored.License = localState.License;
        // CertificateType is taken from local state even though Create keeps it in the snapshot.
        restored.Company.CertificateType = localState.Company.CertificateType;
        restored.Company.CertificatePath = localState.Company.CertificatePath;
        restored.Company.CertificateThumbprint = localState.Company.CertificateThumbprint;
        restored.Company.CertificateExpiresAt = localState.Company.CertificateExpiresAt;
        // A blank local backup folder falls back to the default rather than staying empty.
        restored.Company.BackupFolder = string.IsNullOrWhiteSpace(localState.Company.BackupFolder) ? CompanySettings.DefaultBackupFolder : localState.Company.BackupFolder;
        // Kept from the local state, so a restore never moves the app to another server.
        restored.Company.ControlPlaneBaseUrl = localState.Company.ControlPlaneBaseUrl;
        // File paths are cleared so no restored note points at files that are not on this machine.
        foreach (var note in restored.Notes)
        {
            note.XmlPath = string.Empty;
            note.PdfPath = string.Empty;
        }

        return restored;
    }
}
