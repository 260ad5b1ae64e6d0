/*
 * Tests the public-service clients against the shared stub process: the order and fallback of
 * CompanyRegistryClient's providers, how OfficialNfseCatalogClient reads the generated .xlsx, and
 * NfsePortalClient's DPS check with its messages for missing settings. StandInHandler sends each
 * fixed public host to the stub and records the hosts asked for.
 */
using System.Net;
using GaldeTia.Nfse.App;

namespace GaldeTia.Nfse.Tests;

[Collection("stub")]
public sealed class PublicServicesTests(StubServer stub)
{
    [Fact]
    public async Task RegistryLookupFindsCompanyAndFallsBackWhenAProviderIsDown()
    {
        var data = await new CompanyRegistryClient(new HttpClient(new StandInHandler(stub.BaseUrl))).LookupAsync("11.222.333/0001-81");
        // The name and the IBGE code 3550308 come from the stub's empresas.csv, through the first
        // provider's route.
        Assert.Equal("Oficina Modelo Servicos Ltda", data!.LegalName);
        Assert.Equal(3550308, data.MunicipalityIbgeCode);

        var handler = new StandInHandler(stub.BaseUrl, "brasilapi.com.br");
        Assert.NotNull(await new CompanyRegistryClient(new HttpClient(handler)).LookupAsync("11222333000181"));
        // With BrasilAPI down, the client moves on to publica.cnpj.ws and stops at its answer, so
        // only these two hosts are asked, in this order.
        Assert.Equal(["brasilapi.com.br", "publica.cnpj.ws"], handler.RequestedHosts);

        var unused = new StandInHandler(stub.BaseUrl);
        // An invalid CNPJ such as 123 gives null before any request is sent.
        Assert.Null(await new CompanyRegistryClient(new HttpClient(unused)).LookupAsync("123"));
        Assert.Empty(unused.RequestedHosts);
    }

    [Fact]
    public async Task CatalogIsReadFromTheXlsxAndAnHtmlAnswerIsRefused()
    {
        var options = await new OfficialNfseCatalogClient(new HttpClient(new StandInHandler(stub.BaseUrl))).LoadServiceCatalogAsync();
        Assert.Equal(["01.01.01", "01.02.01", "17.01.01"], options.Select(option => option.Code));

        var html = new HttpClient(new HtmlHandler());
        // A 200 answer that carries an HTML page must be refused with InvalidDataException, not
        // read as a workbook.
        await Assert.ThrowsAsync<InvalidDataException>(() => new OfficialNfseCatalogClient(html).LoadServiceCatalogAsync());
    }

    [Fact]
    public async Task PortalCheckFindsTheHighestIssuedDpsOrSaysWhatIsMissing()
    {
        var settings = new CompanySettings
        {
            Cnpj = "11222333000181", MunicipalityIbgeCode = "3550308", DpsSeries = "1", NextDpsNumber = 42,
            CertificatePath = TestHost.CreatePfx("11222333000181", "senha", DateTimeOffset.Now.AddYears(1))
        };
        var portal = new NfsePortalClient(() => new StandInHandler(stub.BaseUrl));

        // The stub answers a DPS id with the chave_acesso of its row in dps-emitidas.csv, and the
        // check reports that key for DPS 42.
        var result = await portal.CheckDpsAsync(settings, "senha");
        Assert.True(result.Found);
        Assert.Equal(42, result.DpsNumber);
        Assert.Equal("35503082211222333000181000000000004226120000000002", result.AccessKey);

        settings.NextDpsNumber = 1;
        Assert.Equal("Ainda não há uma numeração de DPS válida para conferir.", (await portal.CheckDpsAsync(settings, "senha")).Message);
        settings.MunicipalityIbgeCode = string.Empty;
        Assert.Equal("O código IBGE do município não está configurado.", (await portal.CheckDpsAsync(settings, "senha")).Message);
    }

    private sealed class HtmlHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("<html>manutenção</html>", System.Text.Encoding.UTF8, "text/html") });
    }
}
