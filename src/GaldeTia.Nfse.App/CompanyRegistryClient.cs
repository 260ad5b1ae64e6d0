/*
 * Looks up a company's registration data by CNPJ from three public registry services in a fixed
 * order, returning the first usable answer. Each provider method returns null on a non-success
 * status or a response without a company name, so the loop moves on. Network failures, timeouts
 * and malformed JSON are also swallowed per provider. CreateData turns each service's response
 * shape into one record with no null strings.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace GaldeTia.Nfse.App;

/// <summary>
/// Every string is non-null, and a missing value is empty. The IBGE municipality code stays
/// nullable because one provider never supplies it.
/// </summary>
public sealed record CompanyRegistryData(
    string Cnpj,
    string LegalName,
    string TradeName,
    string Municipality,
    string State,
    string PostalCode,
    int? MunicipalityIbgeCode,
    string Email);

public sealed class CompanyRegistryClient
{
    /// <summary>
    /// One client per instance is reused for all providers. The 20-second timeout applies to each
    /// request on its own.
    /// </summary>
    private readonly HttpClient _httpClient;

    public CompanyRegistryClient(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? new HttpClient();
        _httpClient.Timeout = TimeSpan.FromSeconds(20);
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("GaldeTia-Nfse/1.1");
    }

    /// <summary>
    /// Returns null without any request unless the input has exactly 14 digits after stripping
    /// everything else, so "12.345.678/0001-90" qualifies. A null input is treated as empty.
    /// </summary>
    public async Task<CompanyRegistryData?> LookupAsync(string cnpj, CancellationToken cancellationToken = default)
    {
        var normalizedCnpj = new string((cnpj ?? string.Empty).Where(char.IsDigit).ToArray());
        if (normalizedCnpj.Length != 14)
        {
            return null;
        }

        // Order sets priority: the BrasilAPI endpoint first, then CNPJ.ws, then ReceitaWS.
        Func<string, CancellationToken, Task<CompanyRegistryData?>>[] providers =
        [
            LookupBrasilApiAsync,
            LookupCnpjWsAsync,
            LookupReceitaWsAsync
        ];
        // A provider that returns null, or throws one of the caught exceptions, lets the next one
        // run. When the caller's token is cancelled, the filters are false, so cancellation
        // propagates instead of falling through.
        foreach (var provider in providers)
        {
            try
            {
                var data = await provider(normalizedCnpj, cancellationToken);
                if (data is not null)
                {
                    return data;
                }
            }
            catch (HttpRequestException) when (!cancellationToken.IsCancellationRequested)
            {
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
            }
            catch (System.Text.Json.JsonException)
            {
            }
        }

        // Reached when every provider failed or returned nothing.
        return null;
    }

    /// <summary>
    /// Reads the flat BrasilAPI response, the only shape here that carries an IBGE code at the top
    /// level.
    /// </summary>
    private async Task<CompanyRegistryData?> LookupBrasilApiAsync(string cnpj, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync("https://brasilapi.com.br/api/cnpj/v1/" + cnpj, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        var result = await response.Content.ReadFromJsonAsync<CompanyRegistryResponse>(cancellationToken);
        return result is null || string.IsNullOrWhiteSpace(result.RazaoSocial)
            ? null
            : CreateData(cnpj, result.Cnpj, result.RazaoSocial, result.NomeFantasia, result.Municipio, result.Uf, result.Cep, result.CodigoMunicipioIbge, result.Email);
    }

    /// <summary>
    /// The CNPJ.ws response nests address data under the establishment object, so a missing
    /// establishment counts as no result. City and state names may still be absent, and become
    /// empty strings later.
    /// </summary>
    private async Task<CompanyRegistryData?> LookupCnpjWsAsync(string cnpj, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync("https://publica.cnpj.ws/cnpj/" + cnpj, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        var result = await response.Content.ReadFromJsonAsync<CnpjWsResponse>(cancellationToken);
        if (result is null || string.IsNullOrWhiteSpace(result.RazaoSocial) || result.Estabelecimento is null)
        {
            return null;
        }

        var establishment = result.Estabelecimento;
        return CreateData(
            cnpj,
            establishment.Cnpj,
            result.RazaoSocial,
            establishment.NomeFantasia,
            establishment.Cidade?.Nome,
            establishment.Estado?.Sigla,
            establishment.Cep,
            establishment.Cidade?.IbgeId,
            establishment.Email);
    }

    /// <summary>
    /// ReceitaWS can answer with a success status but a body whose status is "ERROR", so that is
    /// checked as well as the name. It supplies no IBGE code.
    /// </summary>
    private async Task<CompanyRegistryData?> LookupReceitaWsAsync(string cnpj, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync("https://www.receitaws.com.br/v1/cnpj/" + cnpj, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        var result = await response.Content.ReadFromJsonAsync<ReceitaWsResponse>(cancellationToken);
        if (result is null || string.IsNullOrWhiteSpace(result.Nome) || string.Equals(result.Status, "ERROR", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return CreateData(cnpj, result.Cnpj, result.Nome, result.Fantasia, result.Municipio, result.Uf, result.Cep, null, result.Email);
    }
    /// <summary>
    /// Uses the provider's CNPJ when present, otherwise the 14-digit request value, and turns every
    /// other null into an empty string.
    /// </summary>
    private static CompanyRegistryData CreateData(
        string fallbackCnpj,
        string? cnpj,
        string? legalName,
        string? tradeName,
        string? municipality,
        string? state,
        string? postalCode,
        int? ibgeCode,
        string? email)
    {
        return new CompanyRegistryData(
            cnpj ?? fallbackCnpj,
            legalName ?? string.Empty,
            tradeName ?? string.Empty,
            municipality ?? string.Empty,
            state ?? string.Empty,
            postalCode ?? string.Empty,
            ibgeCode,
            email ?? string.Empty);
    }

    /// <summary>
    /// Maps the BrasilAPI JSON. Field names are bound explicitly through JsonPropertyName.
    /// </summary>
    private sealed class CompanyRegistryResponse
    {
        [JsonPropertyName("cnpj")] public string? Cnpj { get; set; }
        [JsonPropertyName("razao_social")] public string? RazaoSocial { get; set; }
        [JsonPropertyName("nome_fantasia")] public string? NomeFantasia { get; set; }
        [JsonPropertyName("municipio")] public string? Municipio { get; set; }
        [JsonPropertyName("uf")] public string? Uf { get; set; }
        [JsonPropertyName("cep")] public string? Cep { get; set; }
        [JsonPropertyName("codigo_municipio_ibge")] public int? CodigoMunicipioIbge { get; set; }
        [JsonPropertyName("email")] public string? Email { get; set; }
    }

    /// <summary>
    /// Maps the CNPJ.ws top level: the legal name sits here and the other fields sit in the
    /// establishment.
    /// </summary>
    private sealed class CnpjWsResponse
    {
        [JsonPropertyName("razao_social")] public string? RazaoSocial { get; set; }
        [JsonPropertyName("estabelecimento")] public CnpjWsEstablishment? Estabelecimento { get; set; }
    }

    private sealed class CnpjWsEstablishment
    {
        [JsonPropertyName("cnpj")] public string? Cnpj { get; set; }
        [JsonPropertyName("nome_fantasia")] public string? NomeFantasia { get; set; }
        [JsonPropertyName("cidade")] public CnpjWsCity? Cidade { get; set; }
        [JsonPropertyName("estado")] public CnpjWsState? Estado { get; set; }
        [JsonPropertyName("cep")] public string? Cep { get; set; }
        [JsonPropertyName("email")] public string? Email { get; set; }
    }

    private sealed class CnpjWsCity
    {
        [JsonPropertyName("nome")] public string? Nome { get; set; }
        [JsonPropertyName("ibge_id")] public int? IbgeId { get; set; }
    }

    private sealed class CnpjWsState
    {
        [JsonPropertyName("sigla")] public string? Sigla { get; set; }
    }

    /// <summary>
    /// Maps the ReceitaWS JSON, including the status field used to detect error bodies.
    /// </summary>
    private sealed class ReceitaWsResponse
    {
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("cnpj")] public string? Cnpj { get; set; }
        [JsonPropertyName("nome")] public string? Nome { get; set; }
        [JsonPropertyName("fantasia")] public string? Fantasia { get; set; }
        [JsonPropertyName("municipio")] public string? Municipio { get; set; }
        [JsonPropertyName("uf")] public string? Uf { get; set; }
        [JsonPropertyName("cep")] public string? Cep { get; set; }
        [JsonPropertyName("email")] public string? Email { get; set; }
    }
}
