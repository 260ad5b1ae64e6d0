/*
 * Downloads the official national service list spreadsheet and turns it into service options. The
 * response must be a ZIP package. The shared-string table and the first worksheet are read as raw
 * XML, and columns A to E of each row are mapped to code, item, subitem, national breakdown and
 * description. Rows whose first cell is not shaped like a service code are dropped. The result has
 * one entry per code, ordered by code.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Xml.Linq;

namespace GaldeTia.Nfse.App;

public sealed record OfficialServiceOption(
    string Code,
    string Item,
    string Subitem,
    string NationalBreakdown,
    string Description,
    string Source);

public sealed class OfficialNfseCatalogClient
{
    /// <summary>
    /// One client per instance, with a 45-second timeout for the large download.
    /// </summary>
    private readonly HttpClient _httpClient;

    public OfficialNfseCatalogClient(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? new HttpClient();
        _httpClient.Timeout = TimeSpan.FromSeconds(45);
    }

    /// <summary>
    /// The direct download address; it is also stored as Source on every option built from the
    /// file.
    /// </summary>
    public const string ServiceCatalogUrl =
        "https://www.gov.br/nfse/pt-br/biblioteca/documentacao-tecnica/documentacao-atual/" +
        "anexo-b-nbs2-lista-servico-nacional-snnfse-v1.01-20260122.xlsx/@@download/file";

    public const string ServiceCatalogPageUrl =
        "https://www.gov.br/nfse/pt-br/biblioteca/documentacao-tecnica/documentacao-atual/" +
        "anexo-b-nbs2-lista-servico-nacional-snnfse-v1.01-20260122.xlsx";

    public const string CClassTribCatalogPageUrl =
        "https://www.gov.br/nfse/pt-br/biblioteca/documentacao-tecnica/documentacao-atual";

    public async Task<IReadOnlyList<OfficialServiceOption>> LoadServiceCatalogAsync(
        CancellationToken cancellationToken = default)
    {
        // Reading headers first lets a failed status throw before the body is read, although the
        // body is still buffered whole below.
        using var response = await _httpClient.GetAsync(
            ServiceCatalogUrl,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        response.EnsureSuccessStatusCode();
        // The media type is used only to explain a rejected download.
        var mediaType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;

        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        // A planilha oficial é um pacote .xlsx (ZIP) começando pela assinatura PK.
        if (bytes.Length < 4 || bytes[0] != 0x50 || bytes[1] != 0x4B)
            throw new InvalidDataException(
                "O Portal NFS-e não entregou a planilha esperada (Content-Type: " + mediaType + "). Tente novamente mais tarde.");

        using var archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
        var sharedStrings = ReadSharedStrings(archive);
        // Only the first worksheet is read; any other sheets are ignored.
        var entry = archive.GetEntry("xl/worksheets/sheet1.xml")
            ?? throw new InvalidDataException("O catálogo oficial não possui a planilha esperada.");

        using var sheetStream = entry.Open();
        var document = XDocument.Load(sheetStream);
        var ns = XNamespace.Get("http://schemas.openxmlformats.org/spreadsheetml/2006/main");
        var options = new List<OfficialServiceOption>();

        foreach (var row in document.Descendants(ns + "row"))
        {
            // Each row becomes a map from zero-based column to trimmed text. Cells without a
            // usable reference get -1 and are dropped, and two cells in the same column would make
            // ToDictionary throw.
            var values = row.Elements(ns + "c")
                .Select(cell => new
                {
                    Column = ColumnIndex(cell.Attribute("r")?.Value ?? string.Empty),
                    Value = CellValue(cell, ns, sharedStrings).Trim()
                })
                .Where(item => item.Column >= 0)
                .ToDictionary(item => item.Column, item => item.Value);

            var code = values.GetValueOrDefault(0, string.Empty);
            var item = values.GetValueOrDefault(1, string.Empty);
            var subitem = values.GetValueOrDefault(2, string.Empty);
            var nationalBreakdown = values.GetValueOrDefault(3, string.Empty);
            var description = values.GetValueOrDefault(4, string.Empty);
            // A first cell containing letters, such as a header, fails IsServiceCode, so header
            // and blank rows are skipped.
            if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(description) || !IsServiceCode(code))
                continue;

            options.Add(new OfficialServiceOption(
                code,
                item,
                subitem,
                nationalBreakdown,
                description,
                ServiceCatalogUrl));
        }

        // When the same code appears twice, ignoring case, the first row in sheet order wins.
        return options
            .GroupBy(item => item.Code, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(item => item.Code)
            .ToList();
    }

    /// <summary>
    /// A shared string's index is its position among the si elements. Rich-text runs are joined
    /// into one string, and a workbook without the part yields an empty map, so cells keep their
    /// raw values.
    /// </summary>
    private static Dictionary<int, string> ReadSharedStrings(ZipArchive archive)
    {
        var entry = archive.GetEntry("xl/sharedStrings.xml");
        if (entry is null)
            return [];

        using var stream = entry.Open();
        var document = XDocument.Load(stream);
        var ns = XNamespace.Get("http://schemas.openxmlformats.org/spreadsheetml/2006/main");
        return document.Descendants(ns + "si")
            .Select((item, index) => new
            {
                index,
                value = string.Concat(item.Descendants(ns + "t").Select(text => text.Value))
            })
            .ToDictionary(item => item.index, item => item.value);
    }

    /// <summary>
    /// For a cell of type "s" with v = "3", the fourth shared string is returned. An index that is
    /// unparseable or absent from the map falls back to the raw v text.
    /// </summary>
    private static string CellValue(XElement cell, XNamespace ns, IReadOnlyDictionary<int, string> sharedStrings)
    {
        var value = cell.Element(ns + "v")?.Value ?? string.Empty;
        return string.Equals(cell.Attribute("t")?.Value, "s", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(value, out var sharedIndex)
            && sharedStrings.TryGetValue(sharedIndex, out var text)
                ? text
                : value;
    }

    /// <summary>
    /// Letters are read as a one-based base-26 number, so "C12" gives 3 and returns 2, and "AB7"
    /// gives 1·26 + 2 = 28 and returns 27; a reference with no letters returns -1.
    /// </summary>
    private static int ColumnIndex(string cellReference)
    {
        var result = 0;
        foreach (var character in cellReference.TakeWhile(char.IsLetter))
            result = result * 26 + char.ToUpperInvariant(character) - 'A' + 1;
        return result - 1;
    }

    /// <summary>
    /// "01.01.01" passes with six digits, while "1.01" (three digits) and any value containing a
    /// letter are rejected.
    /// </summary>
    private static bool IsServiceCode(string value)
    {
        var digitCount = value.Count(char.IsDigit);
        return digitCount is >= 4 and <= 12 && value.All(character =>
            char.IsDigit(character) || character == '-' || character == '.');
    }
}
