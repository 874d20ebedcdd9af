/*
 * Implements the agent's Mercado Libre tool, which has two actions. "ver" runs read-only queries
 * over listings, categories and ERP article preparation. "previa" turns requested changes into
 * labelled operations whose delegates run only later, when the separate apply step executes them.
 * ExecuteAsync checks permission first and then dispatches. Every validation problem is raised as
 * ArgumentException and comes back as an error result, so nothing is stored when a request fails.
 * Listing edits are checked against the listing's current data, and new publications are dry-run
 * with Mercado Libre before being stored. The static helpers at the end turn loosely shaped model
 * JSON into the values Mercado Libre expects.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services;
using SabioAPI.Services.MercadoLibre;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.MercadoLibre;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Tool de Mercado Libre: las publicaciones del ERP vistas y armadas por el agente.
/// ver (sin tocar nada) · previa → aplicar.
///
/// Misma cocina que la app: lo que publica el agente es lo que publicaría la app —la ficha del ERP
/// propone título y categoría, revisa lo obligatorio y deja validar a Mercado Libre antes de subir.
///
/// Mutaciones en dos tiempos, como el resto: «previa» arma la vista previa de lo que se
/// ejecutaría y «mercadolibre_aplicar» ejecuta lo previsualizado y marcado en curso, tras pedir el sí.
/// </summary>
public sealed class MercadoLibreTool : IAgentTool
{
    /// <summary>
    /// Used as the descriptor's Name, so the model calls the tool by this value.
    /// </summary>
    public const string ToolName = "mercadolibre";

    /// <summary>
    /// The first three fields are used only by the permission check. _publicaciones supplies the
    /// full listing list, and _fichas does every per-listing read, preparation, category change,
    /// validation and save.
    /// </summary>
    private readonly IHttpContextAccessor _http;
    private readonly ISistemaConfigService _sistema;
    private readonly ISabioDbContextFactory _dbFactory;
    private readonly IMercadoLibrePublicacionesService _publicaciones;
    private readonly IMercadoLibreFichaService _fichas;

    public MercadoLibreTool(IHttpContextAccessor http, ISistemaConfigService sistema, ISabioDbContextFactory dbFactory,
                            IMercadoLibrePublicacionesService publicaciones, IMercadoLibreFichaService fichas)
    {
        _http = http;
        _sistema = sistema;
        _dbFactory = dbFactory;
        _publicaciones = publicaciones;
        _fichas = fichas;
    }

    /// <summary>
    /// The accion enum offers only ver and previa. The apply step is a different tool, named in the
    /// description text as mercadolibre_aplicar. Results are capped at 30,000 characters and calls
    /// at 180 seconds.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description = """
        Las publicaciones de Mercado Libre de la empresa, para armarlas y pulirlas (títulos, descripciones, categoría y
        atributos), con lo mismo que la app del ERP (permiso: la app de Mercado Libre en Seguridad). Antes de escribir,
        cargá la skill `mercadolibre` (qué hace buena a una publicación).
        - `ver` con `que`: publicaciones (`buscar` en título, SKU, artículo, marca o rubro; `vista`: todas, problemas,
          sin_vincular, pausadas; `pagina`) · publicacion (`id` MLA…: título, descripción, categoría, atributos de la
          categoría con lo cargado y los valores posibles, calidad con lo que falta, competencia, fotos) · preparar
          (`codigos` del ERP: título propuesto, categorías sugeridas, atributos con lo que sale del artículo, lo que falta,
          precio y stock que publicaría el ERP) · categorias (`buscar`: las que sugiere Mercado Libre para un texto) ·
          categoria (`id` MLA…: la ruta y todos sus atributos; con `buscar` filtra los valores posibles).
        - `previa` con `operaciones` (cada una `hacer`, más `id` o `datos`): lee lo actual y devuelve qué va a pasar.
          `hacer`: ficha (`id` de la publicación + datos.titulo, datos.descripcion, datos.atributos {"BRAND": "Bosch", …}
          o [{"id","valor"}]) · publicar (datos.items [{codart, titulo, categoria,
          atributos, descripcion}], datos.tipo gold_special Clásica | gold_pro Premium, datos.condicion new | used; lo que no
          mandes sale de preparar; precio, stock y fotos son los del ERP). Lo que se publica se valida con Mercado Libre al
          armar la previa: si rechaza algo, te dice qué. Mostrale la previa al usuario y esperá el sí; con el sí,
          `mercadolibre_aplicar`.
        Los ids son los de Mercado Libre (los da `ver`). Precios, stock, reglas, ventas y posventa se manejan en la app.
        """,
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["accion"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray("ver", "previa")
                },
                ["que"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray("publicaciones", "publicacion", "preparar", "categorias", "categoria")
                },
                ["id"] = new JsonObject { ["type"] = "string", ["description"] = "ver: la publicación (MLA…) o la categoría (MLA…)." },
                ["codigos"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "ver preparar: los artículos del ERP (hasta 50)." },
                ["vista"] = new JsonObject { ["type"] = "string" },
                ["buscar"] = new JsonObject { ["type"] = "string" },
                ["pagina"] = new JsonObject { ["type"] = "integer" },
                ["operaciones"] = new JsonObject
                {
                    ["type"] = "array",
                    ["description"] = "previa: lo que se hace, en orden.",
                    ["items"] = new JsonObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JsonObject
                        {
                            ["hacer"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("ficha", "publicar") },
                            ["id"] = new JsonObject { ["type"] = "string" },
                            ["datos"] = new JsonObject { ["type"] = "object" }
                        },
                        ["required"] = new JsonArray("hacer")
                    }
                }
            },
            ["required"] = new JsonArray("accion")
        },
        Category = ToolCategory.DataRead,
        RequiredCapability = "agent.usar",
        Grupo = GruposDeTools.MercadoLibre,
        RequiereAlcanceEmpresa = true,

        Limits = new ToolLimits(MaxResultChars: 30_000, TimeoutSeconds: 180)
    };

    /// <summary>
    /// Any accion other than "previa", including a missing one, gets the viewing label.
    /// </summary>
    public string DescribeCall(JsonElement arguments)
        => ToolArguments.GetString(arguments, "accion") == "previa" ? "Armando la vista previa para Mercado Libre" : "Mirando Mercado Libre";

    // --- contrato --------------------------------------------------------------------------

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // The permission check runs before any argument is read, and a non-null answer is returned
        // unchanged as the tool result.
        var sinPermiso = await MercadoLibreAgente.SinPermisoAsync(_http, _sistema, _dbFactory, context);
        if (sinPermiso != null) return sinPermiso;

        // Only ArgumentException is turned into an error result here; other exceptions are not
        // caught.
        try
        {
            // Any accion other than "previa" goes to VerAsync, which never looks at accion itself.
            return ToolArguments.GetString(arguments, "accion") == "previa"
                ? await PreviaAsync(arguments, context, cancellationToken)
                : await VerAsync(arguments, cancellationToken);
        }
        catch (ArgumentException ex) { return ToolResult.Error(ex.Message); }
    }

    // --- ver -------------------------------------------------------------------------------

    private async Task<ToolResult> VerAsync(JsonElement a, CancellationToken ct)
    {
        // que defaults to publicaciones and is matched in lower case. id is upper-cased, so a
        // lower-case "mla…" id is sent the same as the upper-case form.
        var que = ToolArguments.GetString(a, "que")?.Trim().ToLowerInvariant() ?? "publicaciones";
        var id = ToolArguments.GetString(a, "id")?.Trim().ToUpperInvariant();
        var buscar = ToolArguments.GetString(a, "buscar")?.Trim();

        switch (que)
        {
            case "publicaciones":
                // pagina counts only when it is a JSON number that fits in an int; the string "2"
                // or a fraction falls back to page 1.
                return await PublicacionesAsync(buscar, ToolArguments.GetString(a, "vista"),
                    a.TryGetProperty("pagina", out var pag) && pag.ValueKind == JsonValueKind.Number && pag.TryGetInt32(out var p) ? p : 1, ct);

            case "publicacion":
            {
                // A blank id makes Requerido throw, which ExecuteAsync reports as an error naming
                // what is missing.
                var ficha = await _fichas.FichaAsync(Requerido(id, "la publicación (MLA…)"), ct);
                MercadoLibreAgente.Fallo(ficha);
                var pub = ficha!.Publicacion;
                // Empty moderation and variant lists are sent as null rather than []. Quality
                // pending items are reduced to their texts, and photos are reduced to a count.
                return MercadoLibreAgente.Mostrar($"Publicación {pub.Id}", new
                {
                    id = pub.Id,
                    titulo = pub.Titulo,
                    estado = pub.Estado, subEstados = pub.SubEstados,
                    categoria = pub.Categoria, ruta = ficha.RutaCategoria, tipo = pub.Tipo, condicion = ficha.Condicion,
                    catalogo = pub.Catalogo, userProduct = pub.UserProduct,
                    tituloEditable = ficha.TituloEditable,
                    vendidas = pub.Vendidas, precio = pub.Precio, stock = pub.Stock,
                    codart = pub.Codart, articulo = pub.Articulo, marca = pub.Marca, rubro = pub.Rubro,
                    link = pub.Link,
                    descripcion = ficha.Descripcion,
                    fotos = ficha.Fotos.Count,
                    garantia = ficha.Garantia,
                    calidad = ficha.Calidad == null ? null : new { puntaje = ficha.Calidad.Puntaje, nivel = ficha.Calidad.Nivel, pendientes = ficha.Calidad.Pendientes.Select(x => x.Texto).ToList() },
                    competencia = ficha.Competencia,
                    problemas = pub.Problemas,
                    moderacion = ficha.Moderacion.Count > 0 ? ficha.Moderacion.Select(m => new { clave = m.Clave, texto = m.Texto, detalle = m.Detalle }).ToList() : null,
                    atributos = ficha.Atributos.Select(x => MercadoLibreAgente.Atributo(x)).ToList(),
                    variantes = pub.Variantes.Count > 0
                        ? pub.Variantes.Select(v => new { id = v.Id, combinacion = v.Combinacion, sku = v.Sku, codart = v.Codart, stock = v.Stock }).ToList()
                        : null
                });
            }

            case "preparar":
            {
                // String codes are taken as they are, while other JSON values use their raw text
                // (the number 1234 becomes "1234"). Codes are then trimmed, blanks are dropped,
                // and exact duplicates are removed. A missing or non-array codigos gives an empty
                // list and the error below.
                var codigos = a.TryGetProperty("codigos", out var arr) && arr.ValueKind == JsonValueKind.Array
                    ? arr.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() : x.GetRawText()).OfType<string>().Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().ToList()
                    : new List<string>();
                if (codigos.Count == 0) throw new ArgumentException("Falta `codigos` (los artículos del ERP a preparar).");
                var preparados = await _fichas.PrepararAsync(codigos, ct);
                MercadoLibreAgente.Fallo(preparados);
                // A code counts as not in the catalog when no returned item has a matching Codart,
                // compared without case. For example, asking for A1 and B2 with only A1 returned
                // gives noEnElCatalogo ["B2"]; null is sent when nothing is missing.
                var sinCatalogo = codigos.Where(x => preparados!.Items.All(i => !string.Equals(i.Codart, x, StringComparison.OrdinalIgnoreCase))).ToList();
                return MercadoLibreAgente.Mostrar($"Artículos preparados ({preparados!.Items.Count})", new
                {
                    items = preparados.Items.Select(i => new
                    {
                        codart = i.Codart, titulo = i.Titulo,
                        categoria = i.Categoria, ruta = i.RutaCategoria, precio = i.Precio, stock = i.Stock, fotos = i.Fotos,
                        faltan = i.Faltan,
                        categoriasSugeridas = i.Categorias.Select(x => new { id = x.Clave, ruta = x.Texto, dominio = x.Detalle }).ToList(),
                        atributos = i.Atributos.Select(x => MercadoLibreAgente.Atributo(x)).ToList()
                    }).ToList(),
                    noEnElCatalogo = sinCatalogo.Count > 0 ? sinCatalogo : null
                });
            }

            case "categorias":
            {
                // Only a missing buscar is rejected here; the search text goes to the category
                // service as given.
                var buscarCat = buscar ?? throw new ArgumentException("Falta `buscar` (qué producto es).");
                var catsGuia = await _fichas.CategoriasAsync(buscarCat, ct);
                MercadoLibreAgente.Fallo(catsGuia);
                return MercadoLibreAgente.Mostrar($"Categorías para «{buscar}»", catsGuia!.Items.Select(x => new { id = x.Clave, ruta = x.Texto, dominio = x.Detalle }).ToList());
            }

            case "categoria":
            {
                // Like publicacion, a blank id is rejected by Requerido before any call is made.
                var categoria = await _fichas.CategoriaAsync(Requerido(id, "la categoría (MLA…)"), ct);
                MercadoLibreAgente.Fallo(categoria);
                // This is the only view that passes buscar to Atributo, matching the description's
                // note that buscar filters the possible values of a category.
                return MercadoLibreAgente.Mostrar($"Categoría {categoria!.Id}", new
                {
                    id = categoria.Id, ruta = categoria.Ruta,
                    atributos = categoria.Atributos.Select(x => MercadoLibreAgente.Atributo(x, buscar)).ToList()
                });
            }

            default:
                // An unknown que ends as an error result that lists the accepted values.
                throw new ArgumentException("`que` es publicaciones, publicacion, preparar, categorias o categoria.");
        }
    }

    /// <summary>
    /// Loads the whole listing set once, then filters, searches and pages it in memory.
    /// </summary>
    private async Task<ToolResult> PublicacionesAsync(string? buscar, string? vista, int pagina, CancellationToken ct)
    {
        var lista = await _publicaciones.PublicacionesAsync(false, ct);
        MercadoLibreAgente.Fallo(lista);

        // A null or unknown vista keeps every listing. sin_vincular needs no Codart on the listing
        // or any of its variants, so a listing with no variants and no Codart qualifies. buscar is
        // a substring match, ignoring case, over eight fields, and null fields are skipped.
        var filtradas = lista!.Items
            .Where(p => vista?.Trim().ToLowerInvariant() switch
            {
                "problemas" => p.Problemas.Count > 0,
                "sin_vincular" => p.Codart == null && p.Variantes.All(v => v.Codart == null),
                "pausadas" => p.Estado == "paused",
                _ => true
            })
            .Where(p => string.IsNullOrEmpty(buscar)
                        || new[] { p.Id, p.Titulo, p.Familia, p.Sku, p.Codart, p.Articulo, p.Marca, p.Rubro }
                            .Any(s => s?.Contains(buscar!, StringComparison.OrdinalIgnoreCase) == true))
            .ToList();

        // With 30 per page and 65 matches, paginas is ceil(65/30) = 3 and page 3 shows 5 listings.
        // A page below 1 is clamped to 1, and a page past the end shows an empty list.
        var porPagina = 30;
        pagina = Math.Max(1, pagina);
        var pagInfo = filtradas.Skip((pagina - 1) * porPagina).Take(porPagina).ToList();

        // The last argument is true whenever the filtered total exceeds what this page holds, so
        // it is true on every page once there are more than 30 matches.
        return MercadoLibreAgente.Mostrar($"Publicaciones ({filtradas.Count})", new
        {
            total = filtradas.Count, pagina = pagina, paginas = (int)Math.Ceiling(filtradas.Count / (double)porPagina),
            leidaEl = lista.LeidaEl,

            // usa el id de MLA; codart/articulo son el vínculo del ERP (pueden ser null).
            publicaciones = pagInfo.Select(p => new
            {
                id = p.Id, titulo = p.Titulo, estado = p.Estado, categoria = p.Categoria,
                codart = p.Codart, articulo = p.Articulo, marca = p.Marca, rubro = p.Rubro,
                precio = p.Precio, stock = p.Stock, vendidas = p.Vendidas,
                catalogo = p.Catalogo ? true : (bool?)null,
                variantes = p.Variantes.Count > 0 ? p.Variantes.Count : (int?)null,
                problemas = p.Problemas.Count > 0 ? p.Problemas : null
            }).ToList()
        }, filtradas.Count > pagInfo.Count);
    }

    // --- previa ----------------------------------------------------------------------------

    private async Task<ToolResult> PreviaAsync(JsonElement a, ToolExecutionContext context, CancellationToken ct)
    {
        // operaciones must be a non-empty array; anything else stops before any service call.
        if (!a.TryGetProperty("operaciones", out var arr) || arr.ValueKind != JsonValueKind.Array || arr.GetArrayLength() == 0)
            throw new ArgumentException("Falta `operaciones` (cada una con `hacer` y su `id` o `datos`).");
        // Requests with more than 30 operations are refused outright rather than trimmed.
        if (arr.GetArrayLength() > 30) throw new ArgumentException($"Son más de {30} operaciones: partilas.");

        // Steps accumulate in request order. A ficha adds one or two steps (title, then the rest),
        // and a publicar always adds exactly one.
        var pasos = new List<MercadoLibreAgente.Operacion>();

        foreach (var operacion in arr.EnumerateArray())
        {
            // hacer is matched in lower case, and the id is upper-cased as in ver.
            var hacer = operacion.TryGetProperty("hacer", out var hacerEl) ? hacerEl.GetString()?.Trim().ToLowerInvariant() : null;
            var opId = operacion.TryGetProperty("id", out var idEl) ? idEl.GetString()?.Trim().ToUpperInvariant() : null;
            // datos is kept only when it is a JSON object; otherwise it is null, which both ficha
            // and publicar reject.
            JsonElement? datos = operacion.TryGetProperty("datos", out var d) && d.ValueKind == JsonValueKind.Object ? d : null;

            // If any operation throws, the method exits before the store below. No partial preview
            // is saved, and the stored one is not replaced.
            pasos.AddRange(hacer switch
            {
                "ficha" => await FichaAsync(Requerido(opId, "la publicación (MLA…)"), datos, ct),
                "publicar" => [await PublicarAsync(datos ?? throw new ArgumentException("Falta `datos.items` (los artículos a publicar)."), ct)],
                _ => throw new ArgumentException("`hacer` es ficha o publicar.")
            });
        }

        // The labels are used twice: for the list shown to the model and for the Huella stored
        // with the preview.
        var descrip = pasos.Select(o => o.Etiqueta).ToList();
        // The preview is stored under Clave(context) with the current turn id, the UTC time and
        // every step. The delegates inside the steps run only when the apply step executes them.
        MercadoLibreAgente.Previas[MercadoLibreAgente.Clave(context)]
            = new MercadoLibreAgente.Previa(context.Emitter.TurnId, DateTime.UtcNow, MercadoLibreAgente.Huella(descrip), pasos);

        // The reply holds only the step labels; no change has been made yet.
        var sb = new StringBuilder("## Vista previa en Mercado Libre\n\n");
        foreach (var x in descrip) sb.Append("- ").Append(x).Append('\n');
        sb.Append("\nMostrale esto (los textos nuevos enteros) y pedí el sí. Con el sí, `mercadolibre_aplicar` (sin argumentos). Si pide un cambio, rearmá la previa.");
        return ToolResult.Ok(sb.ToString());
    }

    /// <summary>
    /// Cambios a una publicación. Arma lo pedido a partir de lo actual: el título va en una operación
    /// propia y la descripción y los atributos que cambian, en otra; se guardan al aplicar.
    /// </summary>
    private async Task<List<MercadoLibreAgente.Operacion>> FichaAsync(string id, JsonElement? datos, CancellationToken ct)
    {
        // Without datos there is nothing to compare, so the request is refused before the listing
        // is read.
        if (datos is null) throw new ArgumentException("Falta `datos` (titulo, descripcion o atributos).");

        // The current listing is read first so that only real differences become steps and the
        // title lock can be checked.
        var ficha = await _fichas.FichaAsync(id, ct);
        MercadoLibreAgente.Fallo(ficha);
        var pub = ficha!.Publicacion;
        // pedido gathers the description and attribute changes into one save, while a title change
        // gets its own request and step.
        var pedido = new MercadoLibreGuardarFichaRequestDTO();
        var cambios = new List<string>();
        var pasos = new List<MercadoLibreAgente.Operacion>();

        // Título: sin ventas lo cambia, con ventas no (Mercado Libre lo rechaza); ahí se mejora la descripción.
        var titulo = Texto(datos.Value, "titulo");
        // The title's whitespace is collapsed, so "  Taladro   10mm " becomes "Taladro 10mm". If
        // the collapsed text equals the current title, nothing is added and no lock or length
        // check runs.
        if (titulo != null)
        {
            titulo = Regex.Replace(titulo.Trim(), @"\s+", " ");
            if (titulo != pub.Titulo)
            {
                if (!ficha.TituloEditable)
                    throw new ArgumentException($"Mercado Libre no deja cambiar el título de {pub.Id} (ya tiene ventas). Se puede mejorar la descripción y los atributos.");
                // Length is checked after collapsing, so the limit is 1 to 60 characters of the
                // cleaned title.
                if (titulo.Length == 0 || titulo.Length > 60)
                    throw new ArgumentException($"El título tiene que tener entre 1 y {60} caracteres (tiene {titulo.Length}).");
                var soloTitulo = new MercadoLibreGuardarFichaRequestDTO { Titulo = titulo };
                // The label says family name instead of title when the listing is a UserProduct.
                // The delegate captures the listing id and soloTitulo and saves only at apply
                // time.
                pasos.Add(new MercadoLibreAgente.Operacion(
                    $"«{pub.Titulo}» ({pub.Id}): {(pub.UserProduct ? "nombre de la familia" : "título")} «{pub.Titulo}» → «{titulo}»",
                    async ct =>
                    {
                        var guardada = await _fichas.GuardarFichaAsync(pub.Id, soloTitulo, ct);
                        return Resultado(guardada);
                    }));
            }
        }

        // Descripción: el texto entero que venía, en texto plano.
        var descripcion = Texto(datos.Value, "descripcion");
        // The description is trimmed and CRLF becomes LF before the HTML, contact and
        // 50,000-character checks. The current text is normalized the same way, so edits that
        // differ only in line endings or edge spaces are not changes.
        if (descripcion != null)
        {
            descripcion = descripcion.Trim().Replace("\r\n", "\n");
            if (MercadoLibreAgente.Html().IsMatch(descripcion)) throw new ArgumentException("La descripción va en texto plano: sin etiquetas HTML (los saltos de línea sí).");
            var contacto = MercadoLibreAgente.Contacto().Match(descripcion);
            if (contacto.Success) throw new ArgumentException($"Mercado Libre no deja datos de contacto ni links en la descripción (encontré «{contacto.Value}»): sacalo.");
            if (descripcion.Length > 50000)
                throw new ArgumentException($"La descripción tiene más de {50000} caracteres.");
            if (descripcion != (ficha.Descripcion ?? string.Empty).Trim().Replace("\r\n", "\n"))
            {
                pedido.Descripcion = descripcion;
                // The label reports lengths, for example "descripción reescrita (120 → 850
                // caracteres)", or only the new length when there was no description.
                cambios.Add(string.IsNullOrWhiteSpace(ficha.Descripcion)
                    ? $"descripción nueva ({descripcion.Length} caracteres)"
                    : $"descripción reescrita ({ficha.Descripcion.Trim().Length} → {descripcion.Length} caracteres)");
            }
        }

        // Atributos: solo los que cambian.
        foreach (var (atributoId, valor) in Atributos(datos.Value))
        {
            // The id must name one of the listing's own category attributes, ignoring case. The
            // canonical definicion.Id is what gets sent.
            var definicion = ficha.Atributos.FirstOrDefault(x => string.Equals(x.Id, atributoId, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException($"`{atributoId}` no es un atributo de la categoría {pub.Categoria}. Los ids están en `ver` publicacion.");
            // Valor returns null for a blank value, and that is refused here, so this path can set
            // or change attributes but never clear them.
            var final = Valor(definicion, valor)
                ?? throw new ArgumentException($"{definicion.Nombre} ({definicion.Id}) va con un valor: desde acá no se borran atributos. Sin código de barras, EMPTY_GTIN_REASON con el motivo.");
            // Values are compared exactly, with a missing current value treated as empty. Only
            // differing ones are sent, and the label marks values outside Mercado Libre's list.
            if (!string.Equals(final, definicion.Valor ?? string.Empty, StringComparison.Ordinal))
            {
                pedido.Atributos.Add(new MercadoLibreOpcionDTO { Clave = definicion.Id, Texto = final });
                cambios.Add($"{definicion.Nombre}: {definicion.Valor ?? "(vacío)"} → {final}{FueraDeLista(definicion, final)}");
            }
        }

        // All description and attribute changes become a single save step, whose delegate reuses
        // the pedido filled above.
        if (cambios.Count > 0)
        {
            pasos.Add(new MercadoLibreAgente.Operacion(
                $"«{pub.Titulo}» ({pub.Id}): {string.Join("; ", cambios)}",
                async ct => Resultado(await _fichas.GuardarFichaAsync(pub.Id, pedido, ct))));
        }

        // A request whose title, description and attributes all match the current listing is an
        // error rather than an empty preview.
        if (pasos.Count == 0) throw new ArgumentException($"`datos` no cambia nada de {pub.Id}.");
        return pasos;
    }

    private async Task<MercadoLibreAgente.Operacion> PublicarAsync(JsonElement datos, CancellationToken ct)
    {
        // items must be a non-empty array, and each preview takes at most 10 articles.
        if (!datos.TryGetProperty("items", out var arr) || arr.ValueKind != JsonValueKind.Array || arr.GetArrayLength() == 0)
            throw new ArgumentException("Falta `datos.items` (cada uno con su `codart`).");
        if (arr.GetArrayLength() > 10) throw new ArgumentException($"De a {10} artículos por previa.");

        // Tipo and condicion default to gold_special and new. SoloValidar marks this request as
        // the dry run sent further below.
        var pedido = new MercadoLibrePublicarRequestDTO
        {
            Tipo = Texto(datos, "tipo") ?? "gold_special",
            Condicion = Texto(datos, "condicion") ?? "new",
            SoloValidar = true
        };
        // Since Texto returns raw text for non-strings, a numeric tipo or condicion also fails
        // these checks.
        if (pedido.Tipo is not ("gold_special" or "gold_pro")) throw new ArgumentException("`datos.tipo` es gold_special (Clásica) o gold_pro (Premium).");
        if (pedido.Condicion is not ("new" or "used")) throw new ArgumentException("`datos.condicion` es new o used.");

        var lineas = new List<string>();
        // Each article is prepared from ERP data on its own, and the model's overrides are then
        // applied on top of that proposal.
        foreach (var item in arr.EnumerateArray())
        {
            var codart = Texto(item, "codart") ?? throw new ArgumentException("Cada item lleva su `codart` (el artículo del ERP).");
            var preparados = await _fichas.PrepararAsync(new List<string> { codart }, ct);
            MercadoLibreAgente.Fallo(preparados);
            // An empty preparation result means the code has no ERP article, which stops the whole
            // preview.
            var p = preparados!.Items.FirstOrDefault() ?? throw new ArgumentException($"El artículo {codart} no está en el catálogo del ERP.");

            // A different category is upper-cased, set on the item and re-prepared. p is replaced
            // by the first returned item, so the later overrides apply to the re-prepared article.
            var categoria = Texto(item, "categoria")?.ToUpperInvariant();
            if (categoria != null && categoria != p.Categoria)
            {
                p.Categoria = categoria;
                var catModificado = await _fichas.CambiarCategoriaAsync(p, ct);
                MercadoLibreAgente.Fallo(catModificado);
                p = catModificado!.Items[0];
            }

            // Titles follow the same collapse and 1-to-60 rule as listing edits, but with no sales
            // lock because the listing is new.
            var titulo = Texto(item, "titulo");
            if (titulo != null)
            {
                titulo = Regex.Replace(titulo.Trim(), @"\s+", " ");
                if (titulo.Length == 0 || titulo.Length > 60)
                    throw new ArgumentException($"El título de {codart} tiene que tener entre 1 y {60} caracteres (tiene {titulo.Length}).");
                p.Titulo = titulo;
            }

            // Descriptions get the HTML and contact checks and are then trimmed; here there is no
            // CRLF normalization or length limit.
            var descripcion = Texto(item, "descripcion");
            if (descripcion != null)
            {
                if (MercadoLibreAgente.Html().IsMatch(descripcion)) throw new ArgumentException($"La descripción de {codart} va en texto plano: sin etiquetas HTML.");
                var contacto = MercadoLibreAgente.Contacto().Match(descripcion);
                if (contacto.Success) throw new ArgumentException($"Mercado Libre no deja datos de contacto ni links en la descripción de {codart} (encontré «{contacto.Value}»).");
                p.Descripcion = descripcion.Trim();
            }

            // An attribute missing from the prepared item is looked up in the category definition
            // and added to the item. Unlike listing edits, a blank value here sets Valor to null
            // instead of failing.
            foreach (var (atributoId, valor) in Atributos(item))
            {
                var definicion = p.Atributos.FirstOrDefault(x => string.Equals(x.Id, atributoId, StringComparison.OrdinalIgnoreCase));
                if (definicion == null)
                {
                    var cat = await _fichas.CategoriaAsync(p.Categoria ?? string.Empty, ct);
                    MercadoLibreAgente.Fallo(cat);
                    definicion = cat!.Atributos.FirstOrDefault(x => string.Equals(x.Id, atributoId, StringComparison.OrdinalIgnoreCase))
                        ?? throw new ArgumentException($"`{atributoId}` no es un atributo de la categoría {p.Categoria} ({p.RutaCategoria}).");
                    p.Atributos.Add(definicion);
                }
                definicion.Valor = Valor(definicion, valor);
            }

            // The label counts attributes with a non-blank value. The price is shown as es-AR
            // currency with no decimals, or "sin precio"; stock is shown as an invariant number,
            // or a dash when there is none.
            pedido.Items.Add(p);
            var aCompletos = p.Atributos.Count(x => !string.IsNullOrWhiteSpace(x.Valor));
            lineas.Add($"{p.Codart}: «{p.Titulo}» en {p.RutaCategoria ?? p.Categoria} · {aCompletos} {(aCompletos == 1 ? "atributo" : "atributos")} · {p.Fotos} {(p.Fotos == 1 ? "foto" : "fotos")} · {(p.Precio is { } pr ? pr.ToString("C0", CultureInfo.GetCultureInfo("es-AR")) : "sin precio")} · stock {p.Stock?.ToString(CultureInfo.InvariantCulture) ?? "—"}" + (p.Descripcion != null ? $" · descripción propia ({p.Descripcion.Length} caracteres)" : " · descripción del artículo"));
        }

        // La API de Mercado Libre es la que valida: el pedido va con SoloValidar y recién al aplicar se publica de verdad.
        var probado = await _fichas.PublicarAsync(pedido, ct, false);
        // Every failure Mercado Libre reports is listed as "- clave: texto (detalle)" in one
        // ArgumentException, so the preview is not stored.
        MercadoLibreAgente.Fallo(probado);
        if (probado!.Fallas.Count > 0)
        {
            var errores = string.Join("\n", probado.Fallas.Select(f => $"- {f.Clave}: {f.Texto}{(f.Detalle == null ? "" : $" ({f.Detalle})")}"));
            throw new ArgumentException($"Mercado Libre no lo aceptaría:\n{errores}\nCorregilo (categoría, atributos o título) y volvé a armar la previa.");
        }

        // The apply request shares the same Items list object, with the overrides already applied,
        // and copies Tipo and Condicion. SoloValidar is not set here, unlike in the dry-run
        // request.
        var aPublicar = new MercadoLibrePublicarRequestDTO { Items = pedido.Items, Tipo = pedido.Tipo, Condicion = pedido.Condicion };
        // gold_pro is labelled Premium, and every other accepted tipo is labelled Clásica.
        var tipo = pedido.Tipo == "gold_pro" ? "Premium" : "Clásica";
        return new MercadoLibreAgente.Operacion(
            $"Publicar {pedido.Items.Count} {(pedido.Items.Count == 1 ? "artículo" : "artículos")} ({tipo}, {(pedido.Condicion == "new" ? "nuevo" : "usado")}), validado con Mercado Libre: {string.Join(" | ", lineas)}",
            async ct =>
            {
                // Runs only when the stored preview is applied, and passes true where the dry run
                // passed false.
                var publicados = await _fichas.PublicarAsync(aPublicar, ct, true);
                return Resultado(publicados);
            });
    }

    // --- helpers: lo que el modelo pasa → lo que Mercado Libre quiere --------------------------

    /// <summary>El valor de un atributo a la forma de Mercado Libre: para los que llevan unidad se
    /// exige la unidad, el de Sí/No se normaliza y el de lista se busca por texto (Texto es
    /// lo que Mercado Libre recibe).</summary>
    private static string? Valor(MercadoLibreAtributoDTO definicion, string? valor)
    {
        // Blank values become null, and inner whitespace is collapsed, so "10   cm" becomes "10
        // cm".
        valor = string.IsNullOrWhiteSpace(valor) ? null : Regex.Replace(valor.Trim(), @"\s+", " ");
        if (valor == null) return null;

        // For number_unit attributes with known units, the value must end in one of them, with or
        // without a space and ignoring case. With unit cm, "10 cm" and "10cm" pass, while "10"
        // fails with an example built from the first unit.
        if (definicion.Tipo == "number_unit" && definicion.Unidades.Count > 0
            && !definicion.Unidades.Any(u => valor.EndsWith(" " + u, StringComparison.OrdinalIgnoreCase) || valor.EndsWith(u, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException($"{definicion.Nombre} ({definicion.Id}) lleva número y unidad: {string.Join(", ", definicion.Unidades)} (por ejemplo «10 {definicion.Unidades[0]}»).");

        // Yes forms become "Sí" and no forms become "No"; anything else passes through. Boolean
        // attributes return here and skip the list lookup.
        if (definicion.Tipo == "boolean")
            return valor.ToLowerInvariant() switch { "sí" or "si" or "true" or "yes" => "Sí", "no" or "false" => "No", _ => valor };

        // A value that matches a listed option, ignoring case, is replaced by the list's own
        // spelling ("rojo" becomes "Rojo" if listed that way). Otherwise the text goes through as
        // given.
        var aLista = definicion.Valores.FirstOrDefault(v => string.Equals(v.Texto, valor, StringComparison.OrdinalIgnoreCase));
        return aLista?.Texto ?? valor;
    }

    /// <summary>Nota para las previas cuando el valor no está en la lista que Mercado Libre propone: se
    /// pasa igual como texto, pero conviene revisarlo.</summary>
    private static string FueraDeLista(MercadoLibreAtributoDTO definicion, string? valor)
        => valor != null && definicion.Valores.Count > 0 && definicion.Valores.All(v => !string.Equals(v.Texto, valor, StringComparison.OrdinalIgnoreCase))
            ? " (no está en la lista de Mercado Libre)"
            : string.Empty;

    /// <summary>Atributos pedidos: objeto {"BRAND": "Bosch"} o lista [{"id": "BRAND", "valor": "Bosch"}].</summary>
    private static List<(string Id, string? Valor)> Atributos(JsonElement datos)
    {
        // A missing atributos gives an empty list, so callers loop zero times.
        if (!datos.TryGetProperty("atributos", out var el)) return new();
        return el.ValueKind switch
        {
            JsonValueKind.Object => el.EnumerateObject().Select(p => (p.Name.Trim(), (string?)Escalar(p.Value))).ToList(),
            JsonValueKind.Array => el.EnumerateArray().Select(x =>
            {
                // In the list form, the id comes from "id" or "clave", and the value from the
                // first of valor, texto or value_name that is present.
                var id = Texto(x, "id") ?? Texto(x, "clave") ?? throw new ArgumentException("Cada atributo lleva su `id` (BRAND, MODEL…).");
                return (id, (string?)(x.TryGetProperty("valor", out var v) || x.TryGetProperty("texto", out v) || x.TryGetProperty("value_name", out v) ? Escalar(v) : null));
            }).ToList(),
            _ => throw new ArgumentException("`atributos` es un objeto {\"BRAND\": \"Bosch\"} o una lista [{\"id\", \"valor\"}].")
        };
    }

    /// <summary>
    /// JSON true and false become "Sí" and "No", matching Valor's boolean form. Numbers and objects
    /// keep their raw JSON text, so 10 becomes "10".
    /// </summary>
    private static string? Escalar(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => v.GetString(),
        JsonValueKind.Undefined or JsonValueKind.Null => null,
        JsonValueKind.True => "Sí",
        JsonValueKind.False => "No",
        _ => v.GetRawText()
    };

    /// <summary>
    /// e must be a JSON object. The first property whose name matches, ignoring case, wins, and
    /// non-string values come back as raw JSON, so {"Titulo": 5} gives "5".
    /// </summary>
    private static string? Texto(JsonElement e, string nombre)
    {
        foreach (var p in e.EnumerateObject())
            if (string.Equals(p.Name, nombre, StringComparison.OrdinalIgnoreCase))
                return p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.ValueKind == JsonValueKind.Null ? null : p.Value.GetRawText();
        return null;
    }

    /// <summary>
    /// The message names the missing argument as `id`, with que saying which kind of id was
    /// expected.
    /// </summary>
    private static string Requerido(string? valor, string que) => string.IsNullOrWhiteSpace(valor) ? throw new ArgumentException($"Falta `id`: {que}.") : valor!;

    /// <summary>
    /// Called by the stored step delegates at apply time. A failed response throws
    /// InvalidOperationException, and a null response counts as "listo".
    /// </summary>
    internal static string Resultado(ResponseModelDTO? r)
    {
        if (r != null && (!r.Success || r.Error != null))
            throw new InvalidOperationException(r.Error?.Detail ?? "no se pudo");
        // A result with Hechos 2 and one failure X reads "listo (2) — no salieron: X: texto" when
        // Mensaje is null. A ficha with a non-empty Aviso reads "listo (aviso)".
        return r switch
        {
            MercadoLibreFichaDTO f => f.Aviso is { Length: > 0 } aviso ? $"listo ({aviso})" : "listo",
            MercadoLibreResultadoDTO apv => (apv.Mensaje ?? $"listo ({apv.Hechos})")
                + (apv.Fallas.Count > 0 ? " — no salieron: " + string.Join("; ", apv.Fallas.Select(f => f.Clave + ": " + f.Texto)) : ""),
            _ => "listo"
        };
    }
}
