/*
 * Builds demo test data with an auxiliary model that answers only in JSON, then writes that data
 * into a demo database. The inventing, Excel-reading, filler and search-term requests each send a
 * prompt and a sample JSON shape through PedirAsync, which cuts the JSON out of the reply and
 * deserializes it. If no JSON is found, it returns an empty object. CargarAsync then inserts
 * categories first, then articles, then client and supplier accounts. The order matters because
 * articles look up their subcategory number in the dictionary the category step fills. Rows that
 * already exist, matched by trimmed code or name ignoring case, are skipped.
 */
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.EntityFrameworkCore;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Persistence;
using RalbeTia.Sdk.Providers;
using SabioAPI.Services.Agenda.Mail;

namespace SabioAPI.Services.Playground;

/// <summary>
/// Los datos de prueba de una demo: la IA inventa (o lee del Excel del prospecto) rubros,
/// artículos con precio, clientes y proveedores creíbles para el rubro, y se cargan en la base
/// de la demo sin repetir lo que ya tiene (mismo código, mismo nombre).
/// </summary>
public sealed class PlaygroundDatos(IModelClient modelos, IAgentTurnMetricsStore metricas, IAgentOptionsResolver agentes, ISabioDbContextFactory dbFactory)
{
    public sealed class Cuenta
    {
        public string Nombre { get; set; } = "";
        public string? Telefono { get; set; }
        public string? Cuit { get; set; }
        public string? Mail { get; set; }
        public string? Domicilio { get; set; }
    }

    public sealed class Articulo
    {
        public string Codigo { get; set; } = "";
        public string Descripcion { get; set; } = "";
        public string? Rubro { get; set; }
        public decimal Precio { get; set; }
    }

    public sealed class Catalogo
    {
        public List<string> Rubros { get; set; } = new();
        public List<Articulo> Articulos { get; set; } = new();
        public List<Cuenta> Clientes { get; set; } = new();
        public List<Cuenta> Proveedores { get; set; } = new();
    }

    /// <summary>Nombres de fantasía para las cuentas, vendedores y artículos de relleno de una demo.</summary>
    public sealed class Relleno
    {
        public List<Cuenta> Clientes { get; set; } = new();
        public List<Cuenta> Proveedores { get; set; } = new();
        public List<string> Vendedores { get; set; } = new();
        /// <summary>Descripción nueva por código de artículo.</summary>
        public Dictionary<string, string> Articulos { get; set; } = new();
    }

    /// <summary>
    /// The sample values only show the model each field's type; the property names match Cuenta so
    /// the case-insensitive deserializer maps them back.
    /// </summary>
    private const string FormaCuenta = "{\"Nombre\":\"\",\"Telefono\":\"\",\"Cuit\":\"\",\"Mail\":\"\",\"Domicilio\":\"\"}";
    private const string FormaCatalogo = "{\"Rubros\":[\"\"],\"Articulos\":[{\"Codigo\":\"\",\"Descripcion\":\"\",\"Rubro\":\"\",\"Precio\":0}],\"Clientes\":[" + FormaCuenta + "],\"Proveedores\":[" + FormaCuenta + "]}";

    /// <summary>
    /// The supplier count is a quarter of the clients but never below one: 10 clients ask for 2
    /// suppliers, 3 clients ask for 1.
    /// </summary>
    public Task<Catalogo> InventarAsync(string rubro, string notas, int articulos, int clientes, CancellationToken ct) =>
        PedirAsync<Catalogo>("inventar",
            $"Inventá datos de prueba creíbles para una empresa argentina del rubro «{rubro}» ({notas}): {articulos} artículos con código, " +
            $"descripción, rubro y precio en pesos, los rubros que usan, {clientes} clientes y {Math.Max(1, clientes / 4)} proveedores con CUIT, teléfono, mail y domicilio.",
            FormaCatalogo, ct);

    /// <summary>Lee el Excel del prospecto (la primera hoja) y deja que la IA reconozca qué es y qué columna es cada dato.</summary>
    public async Task<Catalogo> LeerExcelAsync(byte[] excel, CancellationToken ct)
    {
        using var doc = SpreadsheetDocument.Open(new MemoryStream(excel), false);
        var libro = doc.WorkbookPart!;
        // Only the first sheet in workbook order is read, and First throws if the workbook has no
        // sheets.
        var hoja = (WorksheetPart)libro.GetPartById(libro.Workbook.Sheets!.Elements<Sheet>().First().Id!);
        // Shared strings are loaded once so that cells typed as SharedString can be resolved by
        // index; without a shared-string part the list stays empty.
        var textos = libro.SharedStringTablePart?.SharedStringTable.Elements<SharedStringItem>().Select(s => s.InnerText).ToList() ?? new();
        // This is lazy, so the rows are read inside string.Join while the document is still open.
        // At most 400 rows are sent, each as tab-joined cell texts.
        var filas = hoja.Worksheet.Descendants<Row>().Take(400).Select(r => string.Join("\t", r.Elements<Cell>().Select(c =>
            c.DataType?.Value == CellValues.SharedString ? textos[int.Parse(c.CellValue!.Text)] : c.CellValue?.Text ?? c.InnerText)));
        return await PedirAsync<Catalogo>("excel",
            "Este es el Excel de un prospecto (filas separadas por renglón, columnas por tabulador). Reconocé si trae artículos, clientes o proveedores " +
            "y qué columna es cada dato, y devolvelos tal cual (sin inventar):\n" + string.Join("\n", filas), FormaCatalogo, ct);
    }

    /// <summary>Carga el catálogo en la base de la demo: lo que ya existe (mismo código, mismo nombre) no se duplica.</summary>
    public async Task<string> CargarAsync(string alias, Catalogo catalogo, PlaygroundTrabajos.Avance avance, CancellationToken ct)
    {
        await using var db = dbFactory.CreateDbContext(alias);
        avance.Paso("Cargando rubros");
        // Maps existing subcategory names, trimmed and compared ignoring case, to their numbers;
        // articles are linked through these subcategory numbers. Two names that are equal after
        // trimming make ToDictionaryAsync throw.
        var rubros = await db.Subrubros_Art.ToDictionaryAsync(s => s.Nombre.Trim(), s => s.Numero, StringComparer.OrdinalIgnoreCase, ct);
        int nuevosRubros = 0;
        // Names come from both the category list and each article's own category. Blanks are
        // dropped, the rest are trimmed and deduplicated, and names already in the database are
        // left out.
        foreach (var nombre in catalogo.Rubros.Concat(catalogo.Articulos.Select(a => a.Rubro)).Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r!.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Where(r => !rubros.ContainsKey(r)))
        {
            // The next number is the current maximum plus one, queried again on every pass. For
            // example, a maximum of 7 gives 8, and an empty table gives 1.
            var numero = (short)((await db.Rubros_Art.MaxAsync(r => (short?)r.Numero, ct) ?? 0) + 1);
            db.Rubros_Art.Add(new SabioDbContext.Rubros_ArtModel { Numero = numero, Nombre = nombre, Unineg = 1 });
            var sub = (short)((await db.Subrubros_Art.MaxAsync(r => (short?)r.Numero, ct) ?? 0) + 1);
            db.Subrubros_Art.Add(new SabioDbContext.Subrubros_ArtModel { Numero = sub, Nombre = nombre, Rubro = numero });
            // Saving inside the loop lets the next MaxAsync see the row just added, so two new
            // categories never get the same number.
            await db.SaveChangesAsync(ct);
            // The dictionary stores the subcategory number rather than the category number,
            // because articles point at the subcategory.
            rubros[nombre] = sub; nuevosRubros++;
        }

        avance.Paso("Cargando artículos");
        // Besides skipping codes already in the database, codigos.Add in the filter below also
        // drops repeated codes within the catalogue, so the first occurrence wins.
        var codigos = (await db.Articulos.Select(a => a.Codigo).ToListAsync(ct)).Select(c => c!.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Any existing article serves as a template. It is read untracked so that copying its
        // values does not touch the stored row.
        var moldeArticulo = await db.Articulos.AsNoTracking().FirstOrDefaultAsync(ct);
        int articulos = 0;
        foreach (var a in catalogo.Articulos.Where(a => a.Codigo.Trim().Length > 0 && codigos.Add(a.Codigo.Trim())))
        {
            // Los campos que el catálogo no trae (unidad, moneda, perfil...) se copian de un artículo de la demo.
            var nuevo = moldeArticulo is null ? new SabioDbContext.ArticulosModel() : (SabioDbContext.ArticulosModel)db.Entry(moldeArticulo).CurrentValues.ToObject();
            nuevo.Codigo = a.Codigo.Trim(); nuevo.Descri = a.Descripcion; nuevo.Prelis = a.Precio; nuevo.Fecalt = DateTime.Now; nuevo.Fecmod = DateTime.Now;
            // If the category is missing or unknown, Subrub keeps the template's value, or the
            // default when there is no template.
            if (a.Rubro is not null && rubros.TryGetValue(a.Rubro.Trim(), out var subrubro)) nuevo.Subrub = subrubro;
            db.Articulos.Add(nuevo);
            articulos++;
        }
        // All articles are saved in one call, after the loop.
        await db.SaveChangesAsync(ct);

        avance.Paso("Cargando clientes y proveedores");
        // Clients are loaded as type 1 and suppliers as type 2; each call saves on its own.
        var clientes = await CargarCuentasAsync(db, 1, catalogo.Clientes, ct);
        var proveedores = await CargarCuentasAsync(db, 2, catalogo.Proveedores, ct);
        return $"Cargados {nuevosRubros} rubros, {articulos} artículos, {clientes} clientes y {proveedores} proveedores.";
    }

    private static async Task<int> CargarCuentasAsync(SabioDbContext.SabioDbContext db, short tipo, List<Cuenta> cuentas, CancellationToken ct)
    {
        // Only names of the same type count as duplicates, and null names compare as empty.
        var nombres = (await db.Cuentas.Where(c => c.Tipo == tipo).Select(c => c.Nombre).ToListAsync(ct)).Select(n => (n ?? "").Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var molde = await db.Cuentas.AsNoTracking().FirstOrDefaultAsync(c => c.Tipo == tipo, ct);
        // Numint continues from the maximum over all accounts, while Numero continues within this
        // type. For example, a Numint maximum of 50 and a type-2 Numero maximum of 12 give the
        // first new supplier 51 and 13.
        var numint = await db.Cuentas.MaxAsync(c => (int?)c.Numint, ct) ?? 0;
        var numero = await db.Cuentas.Where(c => c.Tipo == tipo).MaxAsync(c => c.Numero, ct) ?? 0;
        int cargadas = 0;
        foreach (var c in cuentas.Where(c => c.Nombre.Trim().Length > 0 && nombres.Add(c.Nombre.Trim())))
        {
            // Without a template, only Tipo and Vended are set. A template is found by type, so it
            // already carries the right Tipo.
            var nueva = molde is null ? new SabioDbContext.CuentasModel { Tipo = tipo, Vended = 1 } : (SabioDbContext.CuentasModel)db.Entry(molde).CurrentValues.ToObject();
            nueva.Numint = ++numint; nueva.Numero = ++numero;
            nueva.Nombre = c.Nombre.Trim(); nueva.Denomi = c.Nombre.Trim(); nueva.Cuit = c.Cuit; nueva.Telefo = c.Telefono; nueva.Mail = c.Mail; nueva.Domici = c.Domicilio;
            db.Cuentas.Add(nueva);
            cargadas++;
        }
        await db.SaveChangesAsync(ct);
        return cargadas;
    }

    /// <summary>
    /// Nombres de fantasía del rubro para reemplazar los de relleno: tantos clientes, proveedores y
    /// vendedores como se piden, y una descripción nueva para cada código de artículo, al estilo de los ejemplos.
    /// </summary>
    public async Task<Relleno> RellenoAsync(string rubro, string notas, int clientes, int proveedores, int vendedores,
        List<string> ejemplos, List<string> codigos, CancellationToken ct, string? modelo = null)
    {
        var r = await PedirAsync<Relleno>("relleno",
            $"Para una demo del rubro «{rubro}» ({notas}) inventá {clientes} clientes y {proveedores} proveedores argentinos con CUIT y teléfono, " +
            $"{vendedores} nombres de vendedores, y una descripción de artículo creíble del rubro para cada uno de estos códigos: {string.Join(", ", codigos.Select(c => c.Trim()))}. " +
            $"Descripciones con el estilo de estas: {string.Join(" | ", ejemplos)}" + (modelo is null ? "" : $" (modelo de demo {modelo})."),
            "{\"Clientes\":[" + FormaCuenta + "],\"Proveedores\":[" + FormaCuenta + "],\"Vendedores\":[\"\"],\"Articulos\":{\"CODIGO\":\"descripción\"}}", ct);
        // Keys are trimmed so they match the trimmed codes listed in the prompt, even if the model
        // padded them.
        r.Articulos = r.Articulos.ToDictionary(p => p.Key.Trim(), p => p.Value);
        PlaygroundBancos.Sumar(rubro, r.Clientes, r.Proveedores, r.Vendedores);
        return r;
    }

    /// <summary>Términos de búsqueda de una foto de producto (en un banco de imágenes libres) por descripción de artículo.</summary>
    public Task<Dictionary<string, string>> TerminosAsync(IReadOnlyList<string> descripciones, CancellationToken ct) =>
        PedirAsync<Dictionary<string, string>>("terminos",
            "Para cada descripción de artículo, dame 2 o 3 palabras en inglés para buscar una foto del producto en un banco de imágenes libres:\n" + string.Join("\n", descripciones),
            "{\"descripción tal cual\":\"search terms\"}", ct);

    /// <summary>Un turno del modelo auxiliar que contesta sólo JSON con la forma pedida.</summary>
    private async Task<T> PedirAsync<T>(string accion, string pedido, string forma, CancellationToken ct) where T : new()
    {
        var opciones = agentes.Current;
        var texto = await MailIaModelo.CompletarAsync(modelos, metricas, opciones, opciones.Modelos.Auxiliar, accion, "seldetia", 0,
            "Contestá SÓLO con un JSON con esta forma, sin texto alrededor: " + forma, pedido, 16000, TimeSpan.FromMinutes(5), ct, area: "Playground");
        // The JSON is taken from the first opening brace or bracket to the last closing one, so
        // text the model adds around it is ignored.
        var desde = texto.IndexOfAny(['{', '[']);
        var hasta = texto.LastIndexOfAny(['}', ']']);
        // A reply with no JSON, or one whose closing mark comes before its opening mark, yields an
        // empty T, and so does a literal null. Malformed JSON inside the cut still throws
        // JsonException.
        return desde < 0 || hasta < desde ? new T()
            : JsonSerializer.Deserialize<T>(texto[desde..(hasta + 1)], new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new T();
    }
}
