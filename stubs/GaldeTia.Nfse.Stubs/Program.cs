/*
 * Stand-in (stubs/) for the servers the app calls that are not on these machines: the control
 * plane (licence, Pix billing, fiscal rules, backup sync), the update server, the three CNPJ
 * registries, the official service catalog download and the national NFS-e portal. It answers
 * only the routes and fields the app's clients read, from the files of its data folder
 * (--data PATH, default: data beside the program). The licence routes always refuse and Pix
 * charges always stay unpaid, so the app's free tier and payment gate stay in force.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var dataPath = Path.GetFullPath(app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data"));
var updatesPath = Path.Combine(dataPath, "updates");
var backupsPath = Path.Combine(dataPath, "backups");
var rulesPath = Path.Combine(dataPath, "regras-fiscais.json");
var exactNames = new JsonSerializerOptions();

// Control plane: licence server. It never holds an active licence and never issues a key.
app.MapPost("/api/nfse/license/check", () => Results.Json(new
{
    active = false,
    planName = "Plano inicial",
    validUntil = (DateTime?)null,
    freeMonthlyLimit = 0,
    message = "Nenhuma licença ativa para este CNPJ.",
    status = "free"
}, statusCode: StatusCodes.Status403Forbidden));

app.MapPost("/api/nfse/license/provision", () => Results.Json(new
{
    licenseKey = string.Empty,
    message = "Nenhuma chave de licença foi emitida."
}, statusCode: StatusCodes.Status403Forbidden));

// Control plane: Pix billing. Each charge gets a new txid and a BR Code built from the amount,
// the reference and the txid; nothing ever marks it paid.
app.MapPost("/api/nfse/billing/pix", async (HttpRequest request) =>
{
    var charge = await JsonNode.ParseAsync(request.Body) ?? new JsonObject();
    var amount = charge["amount"]?.GetValue<decimal>() ?? 0m;
    var reference = charge["reference"]?.GetValue<string>() ?? string.Empty;
    if (amount <= 0 || string.IsNullOrWhiteSpace(reference))
        return Results.BadRequest(new { message = "Informe o valor e a referência da cobrança." });
    var receiver = JsonNode.Parse(File.ReadAllText(Path.Combine(dataPath, "recebedor-pix.json")))!;
    var txid = Guid.NewGuid().ToString("N")[..25];
    return Results.Json(new
    {
        txid,
        status = "ATIVA",
        pixCopyPaste = PixCode.Build(receiver["chave"]!.GetValue<string>(), receiver["nome"]!.GetValue<string>(),
            receiver["cidade"]!.GetValue<string>(), amount, reference, txid),
        message = "Cobrança criada; aguardando pagamento."
    });
});

// Control plane: fiscal rules. The manifest describes the rules file as it is now.
app.MapGet("/api/nfse/rules/manifest", (string? current) =>
{
    if (!File.Exists(rulesPath)) return Results.NotFound();
    var bytes = File.ReadAllBytes(rulesPath);
    var rules = JsonNode.Parse(bytes)!;
    var version = rules["version"]!.GetValue<string>();
    if (string.Equals(current, version, StringComparison.OrdinalIgnoreCase))
        return Results.StatusCode(StatusCodes.Status304NotModified);
    return Results.Json(new
    {
        version,
        effectiveFrom = rules["effectiveFrom"]?.GetValue<string>(),
        sourceRelease = rules["sourceRelease"]?.GetValue<string>() ?? string.Empty,
        downloadUrl = "/api/nfse/rules/download/" + Uri.EscapeDataString(version),
        sha256 = Convert.ToHexString(SHA256.HashData(bytes)),
        mandatory = rules["mandatory"]?.GetValue<bool>() ?? false
    });
});

app.MapGet("/api/nfse/rules/download/{version}", (string version) =>
    File.Exists(rulesPath) && JsonNode.Parse(File.ReadAllBytes(rulesPath))!["version"]!.GetValue<string>() == version
        ? Results.File(rulesPath, "application/json")
        : Results.NotFound());

// Control plane: backup sync. One file per CNPJ and licence key keeps the last state saved.
app.MapPost("/api/nfse/backup/sync", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body) ?? new JsonObject();
    var cnpj = new string((body["cnpj"]?.GetValue<string>() ?? string.Empty).Where(char.IsDigit).ToArray());
    var key = body["licenseKey"]?.GetValue<string>() ?? string.Empty;
    if (cnpj.Length != 14 || string.IsNullOrWhiteSpace(key))
        return Results.BadRequest(new { found = false, message = "Informe o CNPJ e a chave da licença." });
    var file = Path.Combine(backupsPath, $"{cnpj}-{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))}.json");
    switch (body["action"]?.GetValue<string>())
    {
        case "save":
            Directory.CreateDirectory(backupsPath);
            var saved = new JsonObject { ["updatedAt"] = DateTime.UtcNow, ["state"] = body["state"]?.DeepClone() };
            await File.WriteAllTextAsync(file, saved.ToJsonString());
            return Results.Json(new { found = true, updatedAt = saved["updatedAt"], state = saved["state"], message = "Backup salvo." });
        case "get":
            if (!File.Exists(file)) return Results.Json(new { found = false, message = "Nenhum backup para este CNPJ." });
            var stored = JsonNode.Parse(await File.ReadAllTextAsync(file))!;
            return Results.Json(new { found = true, updatedAt = stored["updatedAt"], state = stored["state"], message = "Backup encontrado." });
        default:
            return Results.BadRequest(new { found = false, message = "Ação desconhecida." });
    }
});

// Update server: the manifest describes the newest GaldeTia-Nfse-<version>.zip in data/updates.
app.MapGet("/updates/manifest.json", () =>
{
    var newest = Directory.Exists(updatesPath)
        ? Directory.GetFiles(updatesPath, "GaldeTia-Nfse-*.zip")
            .Select(path => (path, version: Version.TryParse(Path.GetFileNameWithoutExtension(path)["GaldeTia-Nfse-".Length..], out var v) ? v : null))
            .Where(item => item.version is not null)
            .OrderByDescending(item => item.version).FirstOrDefault()
        : default;
    if (newest.path is null) return Results.NotFound();
    var notes = Path.ChangeExtension(newest.path, ".txt");
    return Results.Json(new
    {
        ApplicationVersion = newest.version!.ToString(),
        DownloadUrl = "/updates/" + Path.GetFileName(newest.path),
        Sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(newest.path))),
        RequiresRestart = true,
        ReleaseNotes = File.Exists(notes) ? File.ReadAllText(notes) : string.Empty
    }, exactNames);
});

app.MapGet("/updates/{file}", (string file) =>
{
    var path = Path.Combine(updatesPath, Path.GetFileName(file));
    return file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && File.Exists(path)
        ? Results.File(path, "application/zip")
        : Results.NotFound();
});

// CNPJ registries: each provider's route answers in that provider's shape from empresas.csv.
app.MapGet("/api/cnpj/v1/{cnpj}", (string cnpj) => Csv.Find(dataPath, "empresas.csv", cnpj) is { } c
    ? Results.Json(new
    {
        cnpj = c["cnpj"], razao_social = c["razao_social"], nome_fantasia = c["nome_fantasia"], municipio = c["municipio"],
        uf = c["uf"], cep = c["cep"], codigo_municipio_ibge = int.TryParse(c["codigo_ibge"], out var ibge) ? ibge : (int?)null,
        email = c["email"]
    })
    : Results.NotFound(new { message = "CNPJ não encontrado." }));

app.MapGet("/cnpj/{cnpj}", (string cnpj) => Csv.Find(dataPath, "empresas.csv", cnpj) is { } c
    ? Results.Json(new
    {
        razao_social = c["razao_social"],
        estabelecimento = new
        {
            cnpj = c["cnpj"], nome_fantasia = c["nome_fantasia"], cep = c["cep"], email = c["email"],
            cidade = new { nome = c["municipio"], ibge_id = int.TryParse(c["codigo_ibge"], out var ibge) ? ibge : (int?)null },
            estado = new { sigla = c["uf"] }
        }
    })
    : Results.NotFound(new { status = 404, titulo = "Não encontrado" }));

app.MapGet("/v1/cnpj/{cnpj}", (string cnpj) => Csv.Find(dataPath, "empresas.csv", cnpj) is { } c
    ? Results.Json(new
    {
        status = "OK", cnpj = c["cnpj"], nome = c["razao_social"], fantasia = c["nome_fantasia"], municipio = c["municipio"],
        uf = c["uf"], cep = c["cep"], email = c["email"]
    })
    : Results.NotFound(new { status = "ERROR", message = "CNPJ inválido" }));

// Official service catalog: the .xlsx is built on each request from servicos.csv.
app.MapGet("/nfse/pt-br/biblioteca/documentacao-tecnica/documentacao-atual/{file}/@@download/file", (string file) =>
    Results.File(Xlsx.Build(Csv.Read(dataPath, "servicos.csv")),
        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", file));

// National NFS-e portal: a DPS exists when its id is listed in dps-emitidas.csv.
app.MapMethods("/v2/dps/{id}", ["GET", "HEAD"], (string id) =>
    Csv.Read(dataPath, "dps-emitidas.csv").FirstOrDefault(row => row["id"] == id) is { } dps
        ? Results.Json(new { chaveAcesso = dps["chave_acesso"], idDps = id })
        : Results.NotFound());

app.Run();

/// <summary>Reads the semicolon-separated data files whose first line names the columns.</summary>
static class Csv
{
    public static List<Dictionary<string, string>> Read(string folder, string name)
    {
        var lines = File.ReadAllLines(Path.Combine(folder, name)).Where(line => line.Length > 0).ToList();
        var header = lines[0].Split(';');
        return lines.Skip(1)
            .Select(line => header.Zip(line.Split(';')).ToDictionary(pair => pair.First, pair => pair.Second))
            .ToList();
    }

    public static Dictionary<string, string>? Find(string folder, string name, string cnpj) =>
        Read(folder, name).FirstOrDefault(row => row["cnpj"] == new string(cnpj.Where(char.IsDigit).ToArray()));
}

/// <summary>Writes a one-sheet workbook whose cells all point into the shared-string table.</summary>
static class Xlsx
{
    private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace Relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace Package = "http://schemas.openxmlformats.org/package/2006/relationships";

    public static byte[] Build(List<Dictionary<string, string>> rows)
    {
        var strings = new List<string>();
        var header = new[] { "Código", "Item", "Subitem", "Desdobro nacional", "Descrição" };
        var table = new[] { header }.Concat(rows.Select(row => new[]
            { row["codigo"], row["item"], row["subitem"], row["desdobro"], row["descricao"] })).ToList();
        var sheet = new XElement(Main + "worksheet", new XElement(Main + "sheetData", table.Select((cells, r) =>
            new XElement(Main + "row", new XAttribute("r", r + 1), cells.Select((text, c) =>
            {
                strings.Add(text);
                return new XElement(Main + "c", new XAttribute("r", $"{(char)('A' + c)}{r + 1}"), new XAttribute("t", "s"),
                    new XElement(Main + "v", strings.Count - 1));
            })))));
        var shared = new XElement(Main + "sst", strings.Select(text => new XElement(Main + "si", new XElement(Main + "t", text))));

        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
        {
            void Add(string path, XElement root)
            {
                using var stream = zip.CreateEntry(path).Open();
                new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root).Save(stream);
            }
            XNamespace types = "http://schemas.openxmlformats.org/package/2006/content-types";
            const string ml = "application/vnd.openxmlformats-officedocument.spreadsheetml.";
            Add("[Content_Types].xml", new XElement(types + "Types",
                new XElement(types + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                new XElement(types + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                new XElement(types + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", ml + "sheet.main+xml")),
                new XElement(types + "Override", new XAttribute("PartName", "/xl/worksheets/sheet1.xml"), new XAttribute("ContentType", ml + "worksheet+xml")),
                new XElement(types + "Override", new XAttribute("PartName", "/xl/sharedStrings.xml"), new XAttribute("ContentType", ml + "sharedStrings+xml"))));
            Add("_rels/.rels", Rels(("rId1", "officeDocument", "xl/workbook.xml")));
            Add("xl/workbook.xml", new XElement(Main + "workbook", new XAttribute(XNamespace.Xmlns + "r", Relationships),
                new XElement(Main + "sheets", new XElement(Main + "sheet", new XAttribute("name", "Lista"),
                    new XAttribute("sheetId", 1), new XAttribute(Relationships + "id", "rId1")))));
            Add("xl/_rels/workbook.xml.rels", Rels(("rId1", "worksheet", "worksheets/sheet1.xml"), ("rId2", "sharedStrings", "sharedStrings.xml")));
            Add("xl/worksheets/sheet1.xml", sheet);
            Add("xl/sharedStrings.xml", shared);
        }
        return buffer.ToArray();
    }

    private static XElement Rels(params (string Id, string Type, string Target)[] items) =>
        new(Package + "Relationships", items.Select(item => new XElement(Package + "Relationship",
            new XAttribute("Id", item.Id), new XAttribute("Target", item.Target),
            new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/" + item.Type))));
}

/// <summary>Builds the Pix copy-and-paste text (EMV BR Code) with its CRC16-CCITT checksum.</summary>
static class PixCode
{
    public static string Build(string key, string name, string city, decimal amount, string reference, string txid)
    {
        // The length is written with two digits and no cap. The EMV layout, by contrast, limits
        // the merchant name (59) to 25 and the city (60) to 15 characters.
        static string Field(string id, string value) => id + value.Length.ToString("00") + value;
        var account = Field("00", "br.gov.bcb.pix") + Field("01", key) + Field("02", reference);
        var payload = Field("00", "01") + Field("26", account) + Field("52", "0000") + Field("53", "986")
            + Field("54", amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)) + Field("58", "BR")
            + Field("59", name) + Field("60", city) + Field("62", Field("05", txid)) + "6304";
        ushort crc = 0xFFFF;
        foreach (var b in Encoding.UTF8.GetBytes(payload))
        {
            crc ^= (ushort)(b << 8);
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        return payload + crc.ToString("X4");
    }
}
