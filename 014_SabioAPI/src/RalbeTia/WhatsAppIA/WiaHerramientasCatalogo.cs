/*
 * Two agent tools for a WhatsApp conversation turn, each with a descriptor the model sees and an
 * EjecutarAsync that returns a tool result plus an optional second string, which is filled only
 * when an article is refused by the line's policy. The photo tool looks up the article's card,
 * checks the turn's policy, reads image numbers from the store's database and queues up to three
 * image URLs on the turn. The offers tool fetches offer items by browsing or by text search, drops
 * the excluded ones and renders up to ten lines.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Comunes.Models.Stock;
using Comunes.Models.Stock.StockDtos;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using SabioAPI.Services.Search;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;

namespace SabioAPI.RalbeTia.WhatsAppIA;

/// <summary>Manda las fotos de un artículo al contacto. Es la capacidad; decidir cuándo es trabajo del agente.</summary>
public sealed class WiaMandarFotos(WiaTurno turno, IArticulosService articulos, SabioAPI.Services.ISabioDbContextFactory dbFactory, IConfiguration configuration) : WiaHerramienta(turno)
{
    public override string Clave => "mandar_fotos";

    public override ToolDescriptor Descriptor { get; } = new()
    {
        Name = "mandar_fotos",
        Description = "Manda al contacto las fotos de un artículo (hasta 3), después de tu respuesta. Usala cuando las pide o cuando ayuda a elegir.",
        ParametersSchema = Esquema(new()
        {
            ["codigo"] = new JsonObject { ["type"] = "string", ["description"] = "Código del artículo." },
            ["max"] = new JsonObject { ["type"] = "integer", ["description"] = "Cuántas fotos (1 a 3, por defecto 1)." },
        }, "codigo"),
        Category = ToolCategory.ReadOnly,
        RequiredCapability = "agent.whatsapp-ia",
        Limits = new ToolLimits(1500, 30),
    };

    protected override async Task<(ToolResult, string?)> EjecutarAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken ct)
    {
        var codigo = ToolArguments.GetString(arguments, "codigo")?.Trim();
        if (string.IsNullOrWhiteSpace(codigo))
        {
            return (ToolResult.Error("Falta `codigo`."), null);
        }

        // A missing `max` becomes 1, and out-of-range values are pinned, so 7 gives 3 and 0 gives
        // 1.
        var max = Math.Clamp(ToolArguments.GetInt(arguments, "max") ?? 1, 1, 3);

        // The photo URLs are built on this public base address, so without it there is nothing the
        // contact could open.
        var api = SabioAPI.RalbeTia.Tools.PortalPropioAgente.UrlPublicaApi(configuration);
        if (string.IsNullOrWhiteSpace(api))
        {
            return (ToolResult.Error("Este servidor no tiene dirección pública: no se pueden mandar fotos."), null);
        }

        var p = await WiaCatalogo.FichaAsync(articulos, Turno, codigo);
        if (p is null)
        {
            return (ToolResult.Error($"El artículo {codigo} no está en el catálogo de la tienda."), null);
        }

        var excluido = WiaCatalogo.Excluido(p, Turno.Politica);
        if (excluido is not null)
        {
            // Only this refusal fills the second tuple element, carrying the exclusion reason
            // alongside the error shown to the model.
            return (ToolResult.Error($"El artículo {codigo} no se ofrece por esta línea ({excluido})."), $"artículo fuera de la línea: {excluido}");
        }

        // The context is opened for the turn's store alias and disposed when the method ends.
        await using var ctx = dbFactory.CreateDbContext(Turno.Alias);
        // Img_Art links an article code to image numbers; the image rows themselves are read in
        // the next query.
        var ids = await ctx.Img_Art.AsNoTracking().Where(i => i.Codart == p.CODART).Select(i => i.Imagen).ToListAsync(ct);
        var urls = new List<string>();
        if (ids.Count > 0)
        {
            // Only each image's length is projected, not its bytes, and the rows come in Orden
            // order, so the first photos taken are the lowest Orden.
            var fotos = await ctx.Imagenes.AsNoTracking().Where(i => ids.Contains(i.Numero)).OrderBy(i => i.Orden).Select(i => new { i.Numero, Tamano = i.Imagen != null ? i.Imagen.Length : 0 }).ToListAsync(ct);
            // Images with no bytes are skipped before taking `max`, and the file name embeds
            // number and size, e.g. image 42 of 1234 bytes gives
            // /images/catalogo/{alias}/42.1234.jpg after the trimmed base.
            urls = fotos.Where(i => i.Tamano > 0).Take(max).Select(i => $"{api.TrimEnd('/')}/images/catalogo/{Turno.Alias}/{i.Numero}.{i.Tamano}.jpg").ToList();
        }

        if (urls.Count == 0)
        {
            return (ToolResult.Ok($"{codigo} no tiene fotos cargadas. Decíselo y describilo con la ficha."), null);
        }

        foreach (var url in urls)
        {
            // Each URL is queued on the turn with the trimmed description as caption, falling back
            // to the code when there is none.
            Turno.Mandar("imagen", p.DESCRI?.Trim() ?? codigo, url);
        }

        return (ToolResult.Ok($"Se le van a mandar {urls.Count} foto(s) de {p.DESCRI?.Trim()} después de tu respuesta. No pegues links."), null);
    }
}

/// <summary>Artículos en oferta.</summary>
public sealed class WiaOfertas(WiaTurno turno, ICatalogoSearchService buscador, IArticulosService articulos, IConfiguration configuration) : WiaHerramienta(turno)
{
    public override string Clave => "ofertas";

    public override ToolDescriptor Descriptor { get; } = new()
    {
        Name = "ofertas",
        Description = "Artículos en oferta en la tienda (lo que la tienda muestra «En oferta»), con el precio para este contacto. `texto` opcional para acotar. Usala sólo si el contacto pregunta por ofertas o promociones.",
        ParametersSchema = Esquema(new() { ["texto"] = new JsonObject { ["type"] = "string", ["description"] = "Para acotar (opcional)." } }),
        Category = ToolCategory.ReadOnly,
        RequiredCapability = "agent.whatsapp-ia",
        Limits = new ToolLimits(5000, 40),
    };

    protected override async Task<(ToolResult, string?)> EjecutarAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken ct)
    {
        // A null offer discount type means the store publishes no offers; otherwise its value
        // filters both the browse and the search below.
        if (Turno.Tienda.TipoDescuentoOferta is not short tipo)
        {
            return (ToolResult.Ok("La tienda no tiene ofertas publicadas. Decí que por ahora no hay ofertas."), null);
        }

        var texto = ToolArguments.GetString(arguments, "texto")?.Trim();
        List<Producto> todos;

        if (string.IsNullOrWhiteSpace(texto))
        {
            // Browsing asks for page 1 with 30 items, priced for the turn's customer, or with 0
            // when there is none.
            var catalogo = await articulos.ObtenerCatalogoAsync(WiaCatalogo.Filtros(Turno, tipoDescuento: tipo), 1, 30, Turno.Cliente?.Numint ?? 0);
            todos = catalogo?.ListaProductos ?? [];
        }
        else
        {
            // The search expands the text with the policy's synonyms and does not require stock.
            var pedido = WiaCatalogo.Pedido(Turno, WiaCatalogo.ConSinonimos(texto, Turno.Politica), 30, soloConStock: false, tipoDescuento: tipo);
            var resultado = await SabioAPI.MinimalControllers.Articulos.ArticulosMinimalController.BuscarEnCatalogoAsync(Turno.Alias, pedido, buscador, articulos, configuration);
            todos = resultado?.ListaProductos ?? [];
        }

        // Exclusion runs after fetching up to 30 items, so fewer than ten can remain even when the
        // store has more offers.
        var ofertas = todos.Where(p => WiaCatalogo.Excluido(p, Turno.Politica) is null).Take(10).ToList();
        if (ofertas.Count == 0)
        {
            return (ToolResult.Ok("No hay artículos en oferta" + (texto is null ? "." : $" para «{texto}».")), null);
        }

        var lista = new StringBuilder("En oferta:\n");
        foreach (var p in ofertas)
        {
            lista.Append(WiaCatalogo.Renglon(p, Turno)).Append('\n');
        }

        // TrimEnd drops the newline appended after the last line.
        return (ToolResult.Ok(lista.ToString().TrimEnd()), null);
    }
}
