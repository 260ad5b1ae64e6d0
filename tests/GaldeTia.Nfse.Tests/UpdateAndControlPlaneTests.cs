/*
 * Tests AppUpdateClient and ControlPlaneClient against the stub process that the whole collection
 * shares. Packages are published by writing zips into the stub's updates folder, so they stay
 * there for later tests.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using GaldeTia.Nfse.App;

namespace GaldeTia.Nfse.Tests;

[Collection("stub")]
public sealed class UpdateAndControlPlaneTests(StubServer stub)
{
    /// <summary>
    /// A package is created only when it is missing, so a second call returns the same bytes the
    /// stub serves. The using in the block closes the archive before the path is returned.
    /// </summary>
    private string PublishUpdate(string version)
    {
        var path = Path.Combine(stub.DataPath, "updates", "GaldeTia-Nfse-" + version + ".zip");
        if (!File.Exists(path))
        {
            using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
            archive.CreateEntry("GaldeTia.Nfse.App.exe");
        }
        return path;
    }

    [Fact]
    public async Task CheckOffersOnlyAVersionNewerThanTheRunningOne()
    {
        var client = new AppUpdateClient();
        PublishUpdate(AppUpdateClient.CurrentVersion);
        // The stub's manifest names the highest version in the folder, so this test passes only
        // while CurrentVersion is below 1.2.0.
        Assert.Null(await client.CheckAsync(stub.BaseUrl));

        PublishUpdate("1.2.0");
        var manifest = await client.CheckAsync(stub.BaseUrl);

        Assert.NotNull(manifest);
        Assert.Equal("1.2.0", manifest.ApplicationVersion);
    }

    [Fact]
    public async Task DownloadKeepsOnlyAPackageWhoseDigestMatches()
    {
        var client = new AppUpdateClient();
        PublishUpdate("1.2.0");
        var manifest = (await client.CheckAsync(stub.BaseUrl))!;
        var updates = TestHost.NewFolder();

        var zipPath = await client.DownloadAndVerifyAsync(stub.BaseUrl, manifest, updates);
        Assert.Equal(File.ReadAllBytes(PublishUpdate("1.2.0")), File.ReadAllBytes(zipPath));

        // A wrong digest must throw and must remove the file that the good download left at
        // zipPath.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            client.DownloadAndVerifyAsync(stub.BaseUrl, manifest with { Sha256 = new string('0', 64) }, updates));
        Assert.False(File.Exists(zipPath));
        // A URL on the reserved .invalid domain, which never resolves, must also end in
        // InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            client.DownloadAndVerifyAsync(stub.BaseUrl, manifest with { DownloadUrl = "http://updates.invalid/pacote.zip" }, updates));
    }

    [Fact]
    public void RecentFailureMarkerSuppressesThatVersionForAnHour()
    {
        var updates = TestHost.NewFolder();
        var marker = Path.Combine(updates, "update-failed-1.2.0.txt");
        File.WriteAllText(marker, "falhou");
        Assert.True(AppUpdateClient.IsUpdateSuppressed(updates, "1.2.0"));
        Assert.False(AppUpdateClient.IsUpdateSuppressed(updates, "1.3.0"));

        // Suppression follows the marker's last write time: a marker two hours old no longer holds
        // the version back.
        File.SetLastWriteTimeUtc(marker, DateTime.UtcNow.AddHours(-2));
        Assert.False(AppUpdateClient.IsUpdateSuppressed(updates, "1.2.0"));
    }

    [Fact]
    public async Task LicenceServerRefusesCheckAndProvision()
    {
        var client = new ControlPlaneClient();

        // The stub answers both calls with 403. The check still yields a result with Active false,
        // while provision yields null.
        var check = await client.CheckLicenseAsync(stub.BaseUrl, new LicenseCheckRequest("11222333000181", "chave", "pc-1", "1.1.14"));
        var provision = await client.ProvisionLicenseAsync(stub.BaseUrl, new LicenseProvisionRequest("11222333000181", "pc-1", "1.1.14"));

        Assert.NotNull(check);
        Assert.False(check.Active);
        Assert.Null(provision);
    }

    [Fact]
    public async Task PixChargeIsCreatedUnpaid()
    {
        var charge = await new ControlPlaneClient().CreatePixChargeAsync(stub.BaseUrl,
            new PixChargeRequest("11222333000181", string.Empty, 9.90m, "plano-inicial"));

        Assert.NotNull(charge);
        Assert.Equal("ATIVA", charge.Status);
        // The stub puts the txid in field 05 inside field 62 of the BR Code, and writes the amount
        // in invariant culture as 9.90.
        Assert.Contains(charge.Txid, charge.PixCopyPaste);
        Assert.Contains("9.90", charge.PixCopyPaste);
    }

    [Fact]
    public async Task RulesAreDownloadedOnlyWhenNewerAndVerified()
    {
        var client = new ControlPlaneClient();
        var destination = TestHost.NewFolder();

        // The stub returns 304 only for its file's own version, ignoring case. Its downloadUrl is
        // relative, so the client must join it to the base URL.
        var manifest = await client.CheckRulesAsync(stub.BaseUrl, "2027.01");
        Assert.NotNull(manifest);
        Assert.StartsWith(stub.BaseUrl + "/", manifest.DownloadUrl);
        var rulesPath = await client.DownloadRulesAsync(manifest, destination);
        Assert.Equal(File.ReadAllBytes(Path.Combine(stub.DataPath, "regras-fiscais.json")), File.ReadAllBytes(rulesPath));

        // The download route answers 404 for any version but the file's own, and the digest is
        // wrong as well. Either way nothing may be added to the destination.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            client.DownloadRulesAsync(manifest with { Version = "adulterada", Sha256 = new string('0', 64) }, destination));
        Assert.Equal([rulesPath], Directory.GetFiles(destination));
        Assert.Null(await client.CheckRulesAsync(stub.BaseUrl, manifest.Version));
    }

    [Fact]
    public async Task BackupSavedIsReturnedOnlyForTheSameKey()
    {
        var client = new ControlPlaneClient();
        var state = CloudStateSnapshot.Create(new LocalAppState { Company = { Cnpj = "11222333000181", LegalName = "Oficina Modelo" } });

        // The stub files a backup by the CNPJ and a SHA-256 of the key alone, so another machine
        // with the same key finds it and another key does not.
        var saved = await client.SaveClientSnapshotAsync(stub.BaseUrl, "11222333000181", "chave-a", "pc-1", "1.1.14", state);
        var loaded = await client.GetClientSnapshotAsync(stub.BaseUrl, "11222333000181", "chave-a", "pc-2", "1.1.14");
        var other = await client.GetClientSnapshotAsync(stub.BaseUrl, "11222333000181", "chave-b", "pc-2", "1.1.14");

        Assert.True(saved!.Found);
        Assert.True(loaded!.Found);
        Assert.Equal("Oficina Modelo", CloudStateSnapshot.Restore(loaded.State!.Value, new LocalAppState())!.Company.LegalName);
        Assert.False(other!.Found);
    }
}
