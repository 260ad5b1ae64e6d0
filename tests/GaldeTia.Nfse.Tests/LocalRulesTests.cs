/*
 * Tests for the local side of the app. They cover how LocalStateStore saves, loads and files
 * documents and backups in client folders named from the CNPJ digits and the legal name, which
 * fields CloudStateSnapshot drops and keeps on restore, the cent rounding of the fiscal preview,
 * the monthly free limit, and the checks on A1 files and A3 store certificates. The certificates
 * come from TestHost.CreatePfx, which writes the CNPJ into the subject.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using GaldeTia.Nfse.App;
using GaldeTia.Nfse.Fiscal;

namespace GaldeTia.Nfse.Tests;

/// <summary>The store's folders live under the private home that TestHost sets for the process.</summary>
public sealed class LocalStateStoreTests
{
    /// <summary>
    /// The formatted CNPJ and the legal name give the client folder name used below, 11222333000181
    /// - A-B Serviços: the CNPJ digits, a dash, then the name.
    /// </summary>
    private static LocalAppState Company() => new()
    {
        Company = new CompanySettings { Cnpj = "11.222.333/0001-81", LegalName = "A-B Serviços" }
    };

    [Fact]
    public void SaveThenLoadKeepsStateAndWritesClientSnapshot()
    {
        var store = new LocalStateStore();
        var state = Company();
        state.Notes.Add(new NoteRecord { Status = LocalNoteStatus.Issued });

        store.Save(state);
        var loaded = store.Load();

        Assert.Equal("A-B Serviços", loaded.Company.LegalName);
        Assert.Equal(LocalNoteStatus.Issued, Assert.Single(loaded.Notes).Status);
        // Save also writes the state into ClientsPath/<client>/Dados/estado.json, and its text
        // must equal the main state file.
        Assert.Equal(File.ReadAllText(store.StatePath),
            File.ReadAllText(Path.Combine(store.ClientsPath, "11222333000181 - A-B Serviços", "Dados", "estado.json")));

        // A state file with broken JSON must not make Load throw: it gives an empty state, and a
        // file named estado-corrompido-*.json appears in RootPath.
        File.WriteAllText(store.StatePath, "{ quebrado");
        Assert.Empty(store.Load().Notes);
        Assert.NotEmpty(Directory.GetFiles(store.RootPath, "estado-corrompido-*.json"));
    }

    [Fact]
    public void DocumentsAndBackupsGoToTheClientFolders()
    {
        var store = new LocalStateStore();
        var path = store.SaveDocument("11.222.333/0001-81", "A-B Serviços", new DateOnly(2027, 3, 9), "nota.xml", "<xml/>");
        // The date 2027-03-09 places the document under year 2027 and zero-padded month 03 inside
        // the client's folder on DesktopXmlPath.
        Assert.Equal(Path.Combine(store.DesktopXmlPath, "11222333000181 - A-B Serviços", "2027", "03", "nota.xml"), path);

        store.CreateBackup(Company());
        Assert.Single(Directory.GetFiles(Path.Combine(store.BackupPath, "11222333000181 - A-B Serviços"), "backup-*.json"));
        // Given a destination, the backup goes to <destination>/<client>/Backups rather than
        // BackupPath/<client>, and each folder holds exactly one backup-*.json.
        var destination = TestHost.NewFolder();
        store.CreateBackup(Company(), destination);
        Assert.Single(Directory.GetFiles(Path.Combine(destination, "11222333000181 - A-B Serviços", "Backups"), "backup-*.json"));
    }
}

public sealed class LocalRulesTests
{
    [Fact]
    public void SnapshotLeavesOutMachineFieldsAndRestoreKeepsTheLocalOnes()
    {
        var remote = new LocalAppState();
        remote.License.LicenseKey = "remota";
        remote.Company.CertificatePath = "/remoto/cert.pfx";
        remote.Company.ControlPlaneBaseUrl = "https://outro.servidor";
        remote.Notes.Add(new NoteRecord { XmlPath = "/remoto/nota.xml", PdfPath = "/remoto/nota.pdf" });

        // Create must leave out the licence, the company's certificate, backup-folder and
        // control-plane fields, and each note's file paths.
        var snapshot = CloudStateSnapshot.Create(remote);
        Assert.False(snapshot.ContainsKey("License"));
        var company = snapshot["Company"]!.AsObject();
        foreach (var name in new[] { "CertificatePath", "CertificateThumbprint", "CertificateExpiresAt", "BackupFolder", "ControlPlaneBaseUrl" })
            Assert.False(company.ContainsKey(name));
        Assert.False(snapshot["Notes"]![0]!.AsObject().ContainsKey("XmlPath"));

        var local = new LocalAppState();
        local.License.LicenseKey = "local";
        local.Company.CertificatePath = "/local/cert.pfx";
        local.Company.CertificateType = "A3 (repositório do Windows)";
        local.Company.ControlPlaneBaseUrl = "http://127.0.0.1:5077";
        local.Company.BackupFolder = " ";
        // Restore is given the full remote state, licence and paths included, not the snapshot, so
        // Restore itself must keep the local machine fields. The blank BackupFolder becomes
        // DefaultBackupFolder.
        var restored = CloudStateSnapshot.Restore(JsonSerializer.SerializeToElement(remote), local)!;

        Assert.Equal("local", restored.License.LicenseKey);
        Assert.Equal("/local/cert.pfx", restored.Company.CertificatePath);
        Assert.Equal("A3 (repositório do Windows)", restored.Company.CertificateType);
        Assert.Equal("http://127.0.0.1:5077", restored.Company.ControlPlaneBaseUrl);
        Assert.Equal(CompanySettings.DefaultBackupFolder, restored.Company.BackupFolder);
        // Joining the two paths checks in one assertion that XmlPath and PdfPath both come back
        // empty.
        Assert.Equal(string.Empty, restored.Notes[0].XmlPath + restored.Notes[0].PdfPath);
    }

    /// <summary>
    /// The rows say IBS/CBS is required before 2027 only when simpleNational is true, and from
    /// 2027-01-01 it is required either way.
    /// </summary>
    [Theory]
    [InlineData(false, "2026-12-31", false)]
    [InlineData(true, "2026-12-31", true)]
    [InlineData(false, "2027-01-01", true)]
    public void PreviewRoundsToCentsAndRequiresIbsCbsBySimpleNationalOrCompetence(bool simpleNational, string competence, bool required)
    {
        // Rates are percentages. ISS is 5% of 33.33 = 1.6665, rounded to 1.67, so the net is 33.33
        // − 1.67 = 31.66. IBS is 0.1% of 33.33 = 0.0333, rounded to 0.03.
        var preview = new FiscalPreviewService().Calculate(33.33m, 5m, DateOnly.Parse(competence), simpleNational, 0.1m, 0.9m);

        Assert.Equal(1.67m, preview.IssValue);
        Assert.Equal(31.66m, preview.NetValue);
        Assert.Equal(0.03m, preview.IbsValue);
        Assert.Equal(required, preview.IbscbsRequired);
    }

    [Fact]
    public void PaymentIsRequiredFromTheFreeLimitOfThisMonthUnlessPaid()
    {
        var state = new LocalAppState();
        // Four issued notes with CreatedAt left at its default, plus one from last month, keep the
        // state free. Adding a fifth note this month, even a cancelled one, makes payment
        // required. So cancelled notes count toward the limit, and earlier months never do.
        for (var i = 0; i < 4; i++) state.Notes.Add(new NoteRecord { Status = LocalNoteStatus.Issued });
        state.Notes.Add(new NoteRecord { Status = LocalNoteStatus.Issued, CreatedAt = DateTime.Now.AddMonths(-1) });
        Assert.False(state.RequiresPayment);

        state.Notes.Add(new NoteRecord { Status = LocalNoteStatus.Cancelled });
        Assert.True(state.RequiresPayment);

        // A paid plan lifts the requirement whatever the count.
        state.License.PaidPlanActive = true;
        Assert.False(state.RequiresPayment);
    }

    [Fact]
    public void CertificatesAreCheckedForPasswordCnpjAndExpiry()
    {
        var valid = TestHost.CreatePfx("11222333000181", "senha", DateTimeOffset.Now.AddYears(1));
        var expired = TestHost.CreatePfx("11222333000181", "senha", DateTimeOffset.Now.AddDays(-1));

        // The formatted CNPJ matches the digits CreatePfx put in the subject. A wrong password, a
        // different CNPJ or a past expiry each make the result invalid, with the messages checked
        // below.
        var result = CertificateInspector.InspectA1(valid, "senha", "11.222.333/0001-81");
        Assert.True(result.IsValid);
        Assert.StartsWith("Certificado válido até", result.Message);
        Assert.StartsWith("Não foi possível abrir", CertificateInspector.InspectA1(valid, "errada", "11222333000181").Message);
        Assert.False(CertificateInspector.InspectA1(valid, "senha", "44555666000199").IsValid);
        var old = CertificateInspector.InspectA1(expired, "senha", "11222333000181");
        Assert.False(old.IsValid);
        Assert.Contains("venceu em", old.Message);

        // The A3 check looks in the current user's personal store, so an expired certificate with
        // its own CNPJ is added there first. InspectA3 must then find it by CNPJ and report the
        // expiry.
        using (var store = new X509Store("My", StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(X509CertificateLoader.LoadPkcs12FromFile(
                TestHost.CreatePfx("99888777000166", "senha", DateTimeOffset.Now.AddDays(-1)), "senha",
                X509KeyStorageFlags.Exportable));
        }
        var oldA3 = CertificateInspector.InspectA3("99888777000166");
        Assert.False(oldA3.IsValid);
        Assert.Contains("venceu em", oldA3.Message);
    }
}
