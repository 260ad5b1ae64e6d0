/*
 * Persists application state as indented JSON under the user's local application data, with
 * migration from an older company-only file and recovery from a corrupted state file. Load creates
 * the product folders and then reads, migrates or defaults the state; Save writes estado.json
 * through a temporary file and mirrors the same text into a per-company folder. A single
 * folder-name rule built from CNPJ digits and the sanitized legal name is shared by snapshots,
 * backups and the invoice XML files saved under the desktop.
 */
using System.IO;
using System.Linq;
using System.Text.Json;

namespace GaldeTia.Nfse.App;

/// <summary>
/// Repositório local em JSON. Mantém um estado único principal e também snapshots
/// por CNPJ para que cada cliente tenha sua própria pasta de dados/backup.
/// </summary>
public sealed class LocalStateStore
{
    /// <summary>
    /// Case-insensitive reading lets JSON whose property names differ only in casing still bind.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public string RootPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GaldeTia",
        "Nfse");

    public string StatePath => Path.Combine(RootPath, "estado.json");
    public string DocumentsPath => Path.Combine(RootPath, "Documentos");
    /// <summary>
    /// Backups go to the folder given by CompanySettings.DefaultBackupFolder rather than under
    /// RootPath.
    /// </summary>
    public string BackupPath => CompanySettings.DefaultBackupFolder;
    public string ClientsPath => Path.Combine(RootPath, "Clientes");
    public string FiscalRulesPath => Path.Combine(RootPath, "RegrasFiscais");
    public string DesktopXmlPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        "XML NFS-e");

    public LocalAppState Load()
    {
        Directory.CreateDirectory(RootPath);
        // Folders are ensured on every load, before any file is read.
        EnsureProductFolders();

        if (!File.Exists(StatePath))
        {
            // With no estado.json, an older empresa.json is wrapped into a new state and saved at
            // once, so the next load reads estado.json; a JSON null there yields default company
            // settings.
            var migratedCompanyPath = Path.Combine(RootPath, "empresa.json");
            if (File.Exists(migratedCompanyPath))
            {
                try
                {
                    var company = JsonSerializer.Deserialize<CompanySettings>(File.ReadAllText(migratedCompanyPath), _jsonOptions);
                    var migratedState = new LocalAppState { Company = company ?? new CompanySettings() };
                    Save(migratedState);
                    return migratedState;
                }
                catch (JsonException)
                {
                    // If old company settings are damaged, fall through and recreate defaults.
                }
            }

            // With neither file present the defaults are returned without being written; they
            // persist only when the caller saves.
            return new LocalAppState();
        }

        try
        {
            var raw = File.ReadAllText(StatePath);
            // A file containing the JSON literal null also yields a fresh default state.
            return JsonSerializer.Deserialize<LocalAppState>(raw, _jsonOptions) ?? new LocalAppState();
        }
        catch (JsonException)
        {
            // The unreadable file is copied aside under a timestamp to the second and defaults are
            // returned; only JsonException is handled, so read or copy failures propagate to the
            // caller.
            var backup = Path.Combine(RootPath, $"estado-corrompido-{DateTime.Now:yyyyMMddHHmmss}.json");
            File.Copy(StatePath, backup, overwrite: true);
            return new LocalAppState();
        }
    }

    public void EnsureProductFolders()
    {
        Directory.CreateDirectory(BackupPath);

        // XMLs gerados pelo próprio sistema ficam em uma pasta acessível do computador do cliente.
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (!string.IsNullOrWhiteSpace(desktop))
        {
            Directory.CreateDirectory(DesktopXmlPath);
        }
    }

    public void Save(LocalAppState state)
    {
        Directory.CreateDirectory(RootPath);
        // Writing to a temporary file and then moving it over estado.json keeps the previous state
        // intact if writing fails midway.
        var temporaryPath = StatePath + ".tmp";
        var serialized = JsonSerializer.Serialize(state, _jsonOptions);
        File.WriteAllText(temporaryPath, serialized);
        File.Move(temporaryPath, StatePath, overwrite: true);
        // The snapshot reuses the already serialized text, so both copies hold identical content.
        SaveClientSnapshot(state, serialized);
    }

    /// <summary>
    /// Salva cada NFS-e do cliente em uma subpasta por CNPJ, ano e mês da competência.
    /// </summary>
    public string SaveDocument(string cnpj, string legalName, DateOnly competence, string fileName, string content)
    {
        var year = competence.Year.ToString();
        var month = competence.Month.ToString("00");
        // For CNPJ 12.345.678/0001-90, legal name "Empresa X" and a competence in March, the file
        // lands in DesktopXmlPath\12345678000190 - Empresa X\<year>\03.
        var directory = Path.Combine(DesktopXmlPath, GetClientFolderName(cnpj, legalName), year, month);
        Directory.CreateDirectory(directory);

        var filePath = Path.Combine(directory, fileName);
        // An existing file with the same name in that folder is overwritten.
        File.WriteAllText(filePath, content);
        return filePath;
    }

    /// <summary>
    /// Salva uma cópia do estado na pasta de rede/backup configurada pelo cliente.
    /// </summary>
    public void CreateBackup(LocalAppState state, string? destinationFolder = null)
    {
        var clientFolderName = GetClientFolderName(state.Company.Cnpj, state.Company.LegalName);
        // Without a destination the backup goes to BackupPath\<client folder>; with one, to
        // <destination>\<client folder>\Backups.
        var clientBackupFolder = string.IsNullOrWhiteSpace(destinationFolder)
            ? Path.Combine(BackupPath, clientFolderName)
            : Path.Combine(destinationFolder, clientFolderName, "Backups");

        Directory.CreateDirectory(clientBackupFolder);
        // The name has one-second resolution, so two backups within the same second overwrite each
        // other.
        var backupPath = Path.Combine(clientBackupFolder, $"backup-{DateTime.Now:yyyyMMdd-HHmmss}.json");
        File.WriteAllText(backupPath, JsonSerializer.Serialize(state, _jsonOptions));
    }

    public string GetClientFolder(string cnpj, string legalName)
    {
        var folder = Path.Combine(ClientsPath, GetClientFolderName(cnpj, legalName));
        Directory.CreateDirectory(folder);
        return folder;
    }

    private void SaveClientSnapshot(LocalAppState state, string serializedState)
    {
        // Without a CNPJ there is no per-company snapshot; only the main estado.json is kept.
        if (string.IsNullOrWhiteSpace(state.Company.Cnpj))
        {
            return;
        }

        var clientFolder = GetClientFolder(state.Company.Cnpj, state.Company.LegalName);
        var clientDataFolder = Path.Combine(clientFolder, "Dados");
        Directory.CreateDirectory(clientDataFolder);

        var clientStatePath = Path.Combine(clientDataFolder, "estado.json");
        var temporaryPath = clientStatePath + ".tmp";
        File.WriteAllText(temporaryPath, serializedState);
        File.Move(temporaryPath, clientStatePath, overwrite: true);
    }

    private static string GetClientFolderName(string cnpj, string legalName)
    {
        // Only digits are kept, so "12.345.678/0001-90" becomes "12345678000190"; a null or
        // digit-free CNPJ becomes "sem-cnpj".
        var cnpjDigits = new string((cnpj ?? string.Empty).Where(char.IsDigit).ToArray());
        var safeCnpj = string.IsNullOrWhiteSpace(cnpjDigits) ? "sem-cnpj" : cnpjDigits;
        var safeLegalName = SanitizePathSegment(legalName);

        // An empty sanitized name leaves the folder named by the CNPJ part alone.
        return string.IsNullOrWhiteSpace(safeLegalName)
            ? safeCnpj
            : $"{safeCnpj} - {safeLegalName}";
    }

    private static string SanitizePathSegment(string? value)
    {
        var invalidCharacters = Path.GetInvalidFileNameChars();
        // Each character invalid in a file name becomes '-', so "A/B Serviços" becomes "A-B
        // Serviços".
        var sanitized = new string((value ?? string.Empty)
            .Trim()
            .Select(character => invalidCharacters.Contains(character) ? '-' : character)
            .ToArray());

        // Trailing dots are removed, so "Empresa Ltda." becomes "Empresa Ltda".
        return sanitized.Trim().TrimEnd('.');
    }
}
