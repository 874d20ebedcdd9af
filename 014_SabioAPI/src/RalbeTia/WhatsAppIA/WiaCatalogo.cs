using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Comunes.Models.Stock;
using SabioAPI.Interfaces;
using SabioAPI.MinimalControllers.Articulos;
using SabioAPI.Services.Search;
using QuataTia.DTOs.WhatsAppIA;

namespace SabioAPI.RalbeTia.WhatsAppIA;

/// <summary>
/// Lo que ve el contacto de los artículos: el mismo criterio que el catálogo WEB.
///
/// La búsqueda pasa por el buscador del catálogo, que tolera errores de tipeo y plurales.
/// Lo que ofrece la línea se aplica en cambio afuera, sobre los resultados: el buscador no
/// filtra por varios rubros a la vez.
/// </summary>
public static class WiaCatalogo
{
    /// <summary>
    /// El pedido de catálogo como lo arma la Tienda B2B, con la valuación, moneda, lista,
    /// cliente y depósitos de la tienda de este turno.
    /// </summary>
    public static CatalogoSearchRequest Pedido(WiaTurno turno, string texto, int tamano, bool soloConStock, short? tipoDescuento = null)
    {
        var tienda = turno.Tienda;
        return new CatalogoSearchRequest(Query: texto, Page: 1, PageSize: tamano,
            Valu: tienda.Valuac, Mone: tienda.Moneda, Nlis: tienda.Lista ?? 1, CliDtos: turno.Cliente?.Numint ?? 0,
            Deposito: tienda.Deposito, Depositos: tienda.Depositos,
            TDescue: tipoDescuento, VMstk: soloConStock ? (short)1 : (short)0);
    }

    /// <summary>Arma los filtros de artículos como los arma la Tienda B2B (<c>FiltroArticulosModel.FromQueryString</c>).</summary>
    public static FiltroArticulosModel Filtros(WiaTurno turno, List<string>? codigos = null, short tipoDescuento = 0)
    {
        var tienda = turno.Tienda;
        return new FiltroArticulosModel
        {
            CODARTS = codigos,
            VALU = tienda.Valuac,
            MONE = tienda.Moneda,
            NLIS = tienda.Lista ?? 1,
            CLI_DTOS = turno.Cliente?.Numint ?? 0,
            DEPOSITO = tienda.Deposito,
            DEPOSITOS = tienda.Depositos ?? (tienda.Deposito is { } deposito ? [deposito] : null),
            TDESCUE = tipoDescuento,
        };
    }

    /// <summary>
    /// Un artículo por su código, con precio y stock: la ficha de los buscadores de la app,
    /// vía la misma consulta de la Tienda B2B.
    /// </summary>
    public static async Task<Producto?> FichaAsync(IArticulosService articulos, WiaTurno turno, string codigo)
    {
        var respuesta = await articulos.ObtenerCatalogoAsync(
            Filtros(turno, [codigo.Trim()]), nroPagina: 1, nRegistros: 5, turno.Cliente?.Numint ?? 0, false);
        // The catalogue query may return up to five rows for one code, so only an exact code
        // match, trimmed and case-insensitive, is returned; no exact match gives null.
        return respuesta?.ListaProductos?.FirstOrDefault(p => string.Equals(p.CODART?.Trim(), codigo.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Por qué un artículo no se le ofrece a este contacto, por los filtros de su línea
    /// (rubro / marca / foto), null si pasa.
    /// </summary>
    public static string? Excluido(Producto p, WiaPoliticaDTO politica)
    {
        // An empty Rubros or Marcas list means no restriction; the check order decides which
        // reason is reported when several apply.
        if (politica.Rubros.Count > 0 && !politica.Rubros.Contains(p.RUBRO)) return "rubro fuera de la línea";
        if (politica.Marcas.Count > 0 && !politica.Marcas.Contains(p.MARCA)) return "marca fuera de la línea";
        // With ExcluirSinFoto, an item with NUMIMG zero or negative is excluded even when its
        // category and brand are allowed.
        if (politica.ExcluirSinFoto && p.NUMIMG <= 0) return "sin foto";
        return null;
    }

    /// <summary>Reemplaza los sinónimos de la línea antes de buscar en el catálogo.</summary>
    public static string ConSinonimos(string texto, WiaPoliticaDTO politica)
    {
        foreach (var sinonimo in politica.Sinonimos)
        {
            // Replacements are applied in the policy's order, each on the already replaced text,
            // so a later synonym can match words inserted by an earlier one. Word boundaries keep
            // a synonym from matching inside a longer word.
            texto = Regex.Replace(
                texto, @"\b" + Regex.Escape(sinonimo.Dice) + @"\b", sinonimo.Buscar,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
        return texto;
    }

    /// <summary>
    /// Un artículo en un renglón, como lo ve el asistente: precio para el contacto, descuento,
    /// el stock que la política deja ver y si tiene foto.
    /// </summary>
    public static string Renglon(Producto p, WiaTurno turno)
    {
        // Amounts and percentages use Argentine formatting, so a discount of 12.5 is written
        // "12,5".
        var cotizacion = CultureInfo.GetCultureInfo("es-AR");
        var sb = new StringBuilder();
        sb.Append("• ").Append(p.CODART?.Trim()).Append(" · ").Append(p.DESCRI?.Trim());
        if (!string.IsNullOrWhiteSpace(p.NOMMAR)) sb.Append(" · ").Append(p.NOMMAR.Trim());

        var precio = WiaTexto.Precio(p, turno);
        // A null price from WiaTexto.Precio is stated explicitly so the assistant does not invent
        // one.
        sb.Append(" · ").Append(precio ?? "sin precio para este contacto");

        // El descuento que le toca a ESTE contacto, solo si es real: no decir «0%».
        if (p.DESCUE > decimal.Zero)
            sb.Append(" (").Append(p.DESCUE.ToString("0.##", cotizacion)).Append("% de descuento)");

        var stock = WiaTexto.Stock(p.STKDIS, turno);
        if (stock != null) sb.Append(" · ").Append(stock);
        if (p.NUMIMG > 0) sb.Append(" · tiene foto");
        return sb.ToString();
    }
}

/// <summary>
/// Busca artículos con el mismo buscador del catálogo de la tienda y aplica después, sobre
/// los resultados, los filtros de la línea (rubro, marca, foto).
/// </summary>

public sealed class WiaBuscarArticulos : WiaHerramienta
{
    private readonly ICatalogoSearchService _buscador;
    private readonly IArticulosService _articulos;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

    public WiaBuscarArticulos(WiaTurno turno, ICatalogoSearchService buscador, IArticulosService articulos, Microsoft.Extensions.Configuration.IConfiguration configuration) : base(turno)
    {
        _buscador = buscador;
        _articulos = articulos;
        _configuration = configuration;
        Descriptor = new global::RalbeTia.Sdk.Tools.ToolDescriptor
        {
            Name = "buscar_articulos",
            Description = """
                          Busca artículos en el catálogo de la tienda con el mismo buscador que la Tienda B2B: tolera errores de tipeo,
                          plurales, marcas y códigos. Devuelve código, descripción, marca, el precio para este contacto, el descuento y
                          el stock que puede ver. Si no encuentra, probá con otras palabras (menos palabras, sinónimos, la marca o el
                          rubro) antes de decir que no hay. `solo_con_stock` deja sólo lo que tiene stock.
                          """,
            ParametersSchema = Esquema(new System.Text.Json.Nodes.JsonObject
            {
                ["texto"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string", ["description"] = "Lo que busca el contacto (palabras clave, marca o código)." },
                ["solo_con_stock"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "boolean", ["description"] = "Sólo artículos con stock." },
                ["max"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "integer", ["description"] = "Cuántos devolver (1 a 10, por defecto 6)." },
            }, "texto"),
            Category = global::RalbeTia.Sdk.Tools.ToolCategory.ReadOnly,
            RequiredCapability = "agent.whatsapp-ia",
            Limits = new global::RalbeTia.Sdk.Tools.ToolLimits(6000, 40),
        };
    }
    public override string Clave => "buscar_articulos";
    public override global::RalbeTia.Sdk.Tools.ToolDescriptor Descriptor { get; }

    protected override async Task<(global::RalbeTia.Sdk.Tools.ToolResult, string?)> EjecutarAsync(
        System.Text.Json.JsonElement arguments, global::RalbeTia.Sdk.Tools.ToolExecutionContext context, CancellationToken ct)
    {
        var texto = global::RalbeTia.Sdk.Tools.ToolArguments.GetString(arguments, "texto")?.Trim();
        if (string.IsNullOrWhiteSpace(texto))
            return (global::RalbeTia.Sdk.Tools.ToolResult.Error("Falta `texto`: qué busca el contacto."), null);

        // max defaults to 6 and is clamped to 1..10; a request for 0 shows one item and one for 50
        // shows ten.
        var max = Math.Clamp(global::RalbeTia.Sdk.Tools.ToolArguments.GetInt(arguments, "max") ?? 6, 1, 10);
        var soloConStock = global::RalbeTia.Sdk.Tools.ToolArguments.GetBool(arguments, "solo_con_stock") ?? false;
        var buscado = WiaCatalogo.ConSinonimos(texto, Turno.Politica);

        // The search asks for 40 results although at most 10 are shown, because the line's filters
        // are applied afterwards and could otherwise leave fewer than max.
        var resultado = await ArticulosMinimalController.BuscarEnCatalogoAsync(
            Turno.Alias, WiaCatalogo.Pedido(Turno, buscado, tamano: 40, soloConStock), _buscador, _articulos, _configuration);
        var candidatos = resultado?.ListaProductos ?? [];

        // Lo que queda afuera de la línea (rubro, marca, foto): el buscador no lo filtra,
        // así que se cuenta y se avisa, por si la búsqueda resulta vacía por eso.
        var filtrados = candidatos.Count(p => WiaCatalogo.Excluido(p, Turno.Politica) != null);
        var mostrados = candidatos.Where(p => WiaCatalogo.Excluido(p, Turno.Politica) == null).Take(max).ToList();

        var avisos = new List<string>();
        // The comparison ignores case, so a synonym that only changes letter case is not reported.
        if (!string.Equals(buscado, texto, StringComparison.OrdinalIgnoreCase)) avisos.Add($"buscó «{buscado}» por los sinónimos");
        if (filtrados > 0) avisos.Add($"{filtrados} resultado(s) de rubros, marcas o artículos fuera de la línea quedaron afuera");
        if (WiaTexto.OcultaCantidad(Turno)) avisos.Add("la cantidad de stock no se le pasa al asistente");
        // A store with no price list means the contact is not a customer, which is why Pedido and
        // Filtros fall back to list 1 for the query while the assistant is told no prices are
        // given.
        if (Turno.Tienda.Lista is null) avisos.Add("a un contacto que no es cliente no se le dan precios");
        var politica = avisos.Count > 0 ? string.Join("; ", avisos) : null;

        // An empty result may be due to the line's filters; the aviso in politica tells the
        // assistant how many were dropped.
        if (mostrados.Count == 0)
            return (global::RalbeTia.Sdk.Tools.ToolResult.Ok($"No encontré artículos para «{texto}» en lo que ofrece esta línea. Probá con otras palabras o preguntá qué necesita."), politica);

        var sb = new System.Text.StringBuilder($"{mostrados.Count} artículo(s) para «{texto}»:\n");
        foreach (var p in mostrados) sb.Append(WiaCatalogo.Renglon(p, Turno)).Append('\n');
        return (global::RalbeTia.Sdk.Tools.ToolResult.Ok(sb.ToString().TrimEnd()), politica);
    }
}

/// <summary>
/// La ficha de un artículo puntual, sacada del catálogo (precio, stock, marca, descr).
/// La usa el asistente para armar presupuestos: busca por `codigo` y cotiza.
/// </summary>

public sealed class WiaVerArticulo : WiaHerramienta
{
    private readonly IArticulosService _articulos;
    private readonly SabioAPI.Services.Domain.IComprobantesNoContablesService _nocon;

    public WiaVerArticulo(WiaTurno turno, IArticulosService articulos, SabioAPI.Services.Domain.IComprobantesNoContablesService nocon) : base(turno)
    {
        _articulos = articulos;
        _nocon = nocon;
        Descriptor = new global::RalbeTia.Sdk.Tools.ToolDescriptor
        {
            Name = "ver_articulo",
            Description = """
                          Ficha de un artículo por su código (de `buscar_articulos`): descripción, marca, rubro, obsolmedornes, stock y
                          el precio unitario y total para `cantidad` (con los descuentos por cantidad que le corresponden a este cliente).
                          Usala para cotizar una cantidad o cuando preguntan detalles de un artículo puntual.
                          """,
            ParametersSchema = Esquema(new System.Text.Json.Nodes.JsonObject
            {
                ["codigo"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string", ["description"] = "Código del artículo." },
                ["cantidad"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "number", ["description"] = "Cantidad a cotizar (por defecto 1)." },
            }, "codigo"),
            Category = global::RalbeTia.Sdk.Tools.ToolCategory.ReadOnly,
            RequiredCapability = "agent.whatsapp-ia",
            Limits = new global::RalbeTia.Sdk.Tools.ToolLimits(4000, 40),
        };
    }
    public override string Clave => "ver_articulo";
    protected override bool EnSerie => true;
    public override global::RalbeTia.Sdk.Tools.ToolDescriptor Descriptor { get; }

    protected override async Task<(global::RalbeTia.Sdk.Tools.ToolResult, string?)> EjecutarAsync(
        System.Text.Json.JsonElement arguments, global::RalbeTia.Sdk.Tools.ToolExecutionContext context, CancellationToken ct)
    {
        var codigo = global::RalbeTia.Sdk.Tools.ToolArguments.GetString(arguments, "codigo")?.Trim();
        if (string.IsNullOrWhiteSpace(codigo))
            return (global::RalbeTia.Sdk.Tools.ToolResult.Error("Falta `codigo` (sale de `buscar_articulos`)."), null);

        // A missing, non-numeric, zero or negative cantidad quotes one unit instead of failing, so
        // the total is never zero or negative from the quantity alone.
        var cantidad = !arguments.TryGetProperty("cantidad", out var cEl) || cEl.ValueKind != JsonValueKind.Number || !cEl.TryGetDecimal(out var c) || c <= decimal.Zero
            ? decimal.One
            : c;

        var p = await WiaCatalogo.FichaAsync(_articulos, Turno, codigo);
        if (p is null) return (global::RalbeTia.Sdk.Tools.ToolResult.Error($"El artículo {codigo} no está en el catálogo de la tienda. Buscalo con `buscar_articulos`."), null);

        // A code obtained outside buscar_articulos still goes through the line's filters, so the
        // detail view never shows an item the search would hide.
        if (WiaCatalogo.Excluido(p, Turno.Politica) is { } excluido)
            return (global::RalbeTia.Sdk.Tools.ToolResult.Error($"El artículo {codigo} no se ofrece por esta línea ({excluido})."), $"artículo fuera de la línea: {excluido}");

        var sb = new System.Text.StringBuilder();
        sb.Append(p.CODART?.Trim()).Append(" · ").Append(p.DESCRI?.Trim()).Append('\n');
        if (!string.IsNullOrWhiteSpace(p.NOMMAR)) sb.Append("Marca: ").Append(p.NOMMAR.Trim()).Append('\n');
        if (!string.IsNullOrWhiteSpace(p.NOMRUB)) sb.Append("Rubro: ").Append(p.NOMRUB.Trim()).Append('\n');
        if (!string.IsNullOrWhiteSpace(p.PRESEN)) sb.Append("Presentación: ").Append(p.PRESEN.Trim()).Append('\n');
        if (!string.IsNullOrWhiteSpace(p.OBSERV)) sb.Append("Obsolmedornes: ").Append(p.OBSERV.Trim()).Append('\n');

        if (WiaTexto.Stock(p.STKDIS, Turno) is { } stock) sb.Append("Stock: ").Append(stock).Append('\n');
        sb.Append(p.NUMIMG > 0 ? "Tiene foto (mandala con `mandar_fotos`).\n" : "No tiene foto.\n");

        var cantidadOculta = WiaTexto.OcultaCantidad(Turno) ? "la cantidad de stock no se le pasa al asistente" : null;
        // For non-customers the answer stops here, before the price engine is called, so no quote
        // is computed for them.
        if (Turno.Tienda.Lista is null)
            return (global::RalbeTia.Sdk.Tools.ToolResult.Ok(sb.Append("Precio: no se le dan precios a quien no es cliente.").ToString()), "a un contacto que no es cliente no se le dan precios");

        // Los precios salen del motor de comprobantes, con la misma cuenta que un presupuesto
        // para este cliente, lista y depósito.
        var cotizacion = await _nocon.CalcularArticuloEnComprobanteAsync(new QuataTia.DTOs.ComprobantesNoCon.CalcularArticuloRequest
        {
            CodigoComprobante = Turno.Tienda.Compro,
            NroCliente = Turno.Cliente?.Numint ?? 0,
            CodigoArticulo = p.CODART.Trim(),
            Cantidad = cantidad,
            NroLista = Turno.Tienda.Lista,
            NroDeposito = Turno.Tienda.Deposito,
        }, Turno.Alias);

        // Any MostrarIva value other than "sin" shows prices with IVA, including a null or unknown
        // value.
        var conIva = Turno.Politica.MostrarIva != "sin";
        // The engine's figures are used only when the call succeeded and the final price is above
        // zero; otherwise the line falls back to the catalogue price, so a zero quote never
        // reaches the assistant as a real price.
        if (cotizacion is { Success: true, Articulo: { } linea } && linea.PrecioFinal > decimal.Zero)
        {
            // With IVA the final price is used, without it the unit price, and the suffix tells
            // the assistant which one it got.
            var unitario = conIva ? linea.PrecioFinal : linea.PrecioUnitario;
            sb.Append($"Precio unitario para {cantidad.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("es-AR"))}: ").Append(WiaTexto.Plata(unitario)).Append(conIva ? " con IVA" : " + IVA");
            if (linea.Descuento > decimal.Zero) sb.Append($" (incluye {linea.Descuento.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("es-AR"))}% de descuento)");
            // The total is the chosen unitario times cantidad; for example 1.250,50 each for 3
            // units gives 3.751,50, with or without IVA depending on MostrarIva.
            sb.Append("\nTotal: ").Append(WiaTexto.Plata(unitario * cantidad)).Append(conIva ? " con IVA" : " + IVA");
        }
        else sb.Append("Precio: ").Append(WiaTexto.Precio(p, Turno) ?? "sin precio cargado");

        // Only the hidden-stock notice goes back as policy, since the non-customer case returned
        // earlier.
        return (global::RalbeTia.Sdk.Tools.ToolResult.Ok(sb.ToString()), cantidadOculta);
    }
}
