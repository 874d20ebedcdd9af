using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Comunes.Models.Stock;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.ComprobantesNoCon;
using static RalbeTia.Sdk.Tools.ToolArguments;

namespace SabioAPI.RalbeTia.WhatsAppIA;

/// <summary>
/// El carrito del cliente en la tienda (el mismo que ve en la Tienda B2B). `ver`
/// lo muestra, con precios y el total. `poner` deja UNA cantidad del artículo
/// (0 lo saca). La cantidad es la FINAL, no se suma.<br/>
/// Sólo para el cliente reconocido: el carrito pinta precios.<br/>
/// El artículo no entra pelado: va por el catálogo de la TIENDA, con su política
/// (`WiaCatalogo.Excluido`), para no armar un carrito que el cliente no podría ver.
/// </summary>
public sealed class WiaCarrito : WiaHerramienta
{
  // Prueba: lo que el modelo deja en el carrito de la prueba vive acá, aparte del
  // real. El sandbox nunca toca el carrito del cliente.
  // clave = alias + línea + cliente; vence a las 2 horas.
  internal static readonly ConcurrentDictionary<string, (Dictionary<string, int> Items, DateTime Expira)> DePrueba = new();

  private ICarritoService _carrito;
  private IArticulosService _articulos;
  private IComprobantesNoContablesService _nocon;

  public WiaCarrito(WiaTurno turno, ICarritoService carrito, IArticulosService articulos,
    IComprobantesNoContablesService nocon) : base(turno)
  {
    _carrito = carrito;
    _articulos = articulos;
    _nocon = nocon;
    Descriptor = new()
    {
      Name = "carrito",
      Description = "El carrito del cliente en la tienda (el mismo que ve en la Tienda B2B). `accion`:\r\n- ver: lo que tiene, con precios y el total.\r\n- poner: deja `cantidad` de `codigo` (0 lo saca). Cambia la cantidad, no suma.\r\nDespués de poner, mostrale el carrito con el total y preguntale si confirma el pedido.",
      ParametersSchema = Esquema(new JsonObject
      {
        ["accion"] = new JsonObject { ["type"] = "string", ["description"] = "ver | poner." },
        ["codigo"] = new JsonObject { ["type"] = "string", ["description"] = "poner: código del artículo." },
        ["cantidad"] = new JsonObject { ["type"] = "integer", ["description"] = "poner: cantidad final (0 lo saca)." }
      }, "accion"),
      Category = ToolCategory.Business,
      // Sin la capacidad el modelo no lo ve.
      RequiredCapability = "agent.whatsapp-ia",
      Limits = new ToolLimits(5000, 45)
    };
  }

  public override string Clave => "carrito";
  protected override bool EnSerie => true;
  public override ToolDescriptor Descriptor { get; }

  protected override async Task<(ToolResult, string?)> EjecutarAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken ct)
  {
    // Sólo al cliente reconocido por su teléfono.
    if (Turno.Cliente is not { } cliente)
      return (ToolResult.Error("No reconocí a este contacto como cliente (su teléfono no está en ninguna cuenta). Esto es sólo para clientes: decile que para eso tiene que escribir desde el teléfono que tiene cargado en su cuenta o comunicarse con la empresa.", null), null);

    // The action is trimmed and lowercased. A missing action becomes null and ends in the error
    // below.
    string? accion = ToolArguments.GetString(arguments, "accion")?.Trim().ToLowerInvariant();
    if (accion == "poner")
    {
      string? codigo = ToolArguments.GetString(arguments, "codigo")?.Trim();
      // A missing `cantidad` turns into -1, so it fails the check below with the same message as
      // an explicit negative number.
      int cantidad = GetInt(arguments, "cantidad") ?? -1;
      // 0 sí vale: saca el artículo del carrito.
      if (string.IsNullOrWhiteSpace(codigo) || cantidad < 0)
        return (ToolResult.Error("Para poner hacen falta `codigo` y `cantidad` (0 lo saca).", null), null);
      // El artículo se valida contra el catálogo de la TIENDA (con su política), no solo contra «existe», y
      // queda el código del padrón para que lo que muestra la ficha y lo que queda en el carrito sean el MISMO.
      if (cantidad > 0)
      {
        // The catalogue is checked only when adding or changing. With 0 it is skipped, so an item
        // the line no longer offers can still be taken out of the cart.
        Producto? art = await WiaCatalogo.FichaAsync(_articulos, Turno, codigo);
        if (art is null)
          return (ToolResult.Error($"El artículo {codigo} no está en el catálogo de la tienda.", null), null);
        string? fuera = WiaCatalogo.Excluido(art, Turno.Politica);
        if (fuera is not null)
          return (ToolResult.Error($"El artículo {codigo} no se ofrece por esta línea ({fuera}).", null), "artículo fuera de la línea: " + fuera);
        // From here on the catalogue's trimmed code is used instead of what the model typed. The
        // sandbox key, the real cart and the item card then all carry the same code.
        codigo = art.CODART.Trim();
      }
      // Prueba: el carrito es del SANDBOX, aparte del del cliente real.
      if (Turno.Prueba)
      {
        var memoria = ItemsDePrueba();
        if (cantidad == 0) memoria.Remove(codigo); else memoria[codigo] = cantidad;
      }
      else
      {
        CarritoResumenDTO resumen = await _carrito.ObtenerResumenAsync(cliente.Numint);
        // Si el artículo ya está en el carrito se cambia su cantidad; si no, se agrega.
        bool todavia = resumen.Lineas.Any(l => string.Equals(l.CodArt?.Trim(), codigo, StringComparison.OrdinalIgnoreCase));
        // A removal only returns a bool, so it is wrapped with a null reason. That way it falls
        // through to the `Ok` check below.
        CarritoCambio cambio = cantidad == 0
          ? new(await _carrito.EliminarProductoDelCarritoAsync(codigo, cliente.Numint), null)
          : todavia
            ? await _carrito.ActualizarProductoEnCarritoAsync(codigo, cantidad, cliente.Numint)
            : await _carrito.AgregarProductosAlCarritoAsync(codigo, cantidad, cliente.Numint);
        // The reason is checked before `Ok`. When the store refuses and explains why, the model
        // gets that explanation instead of the generic message.
        if (cambio.Motivo is not null)
          return (ToolResult.Error(cambio.Motivo, null), "tope de artículos del pedido");
        if (!cambio.Ok)
          return (ToolResult.Error("La tienda no dejó cambiar el carrito (puede ser una cuenta bloqueada para pedidos). Decile que se comunique con la empresa.", null), null);
      }
    }
    else if (accion != "ver")
    {
      return (ToolResult.Error("`accion` acepta: ver | poner.", null), null);
    }

    // Sea cual sea la acción, al modelo le dejo LO QUE QUEDÓ en el carrito.
    string resumenTxt = await DescribirAsync(cliente);
    // The detail note appears only in test mode. It records that the sandbox cart was used.
    return (ToolResult.Ok(resumenTxt, null, false), Turno.Prueba ? "prueba: carrito aparte, no toca el del cliente" : null);
  }

  /// <summary>Lo que el cliente tiene: cantidad · nombre · código · precio unitario ·
  /// subtotal, con el total abajo. En la prueba cada artículo se calcula con el
  /// comprobante, la lista y el depósito de la tienda.</summary>
  private async Task<string> DescribirAsync(WiaCliente cliente)
  {
    // Con IVA salvo que la política de la línea diga "sin".
    bool conIva = Turno.Politica.MostrarIva != "sin";
    var items = new List<(string Codigo, string Nombre, decimal Cantidad, decimal Unitario)>();
    if (Turno.Prueba)
    {
      // El CARRITO de la prueba ⎯lo que el modelo puso hasta acá⎯ se calcula con los mismos números del pedido.
      foreach ((string codigo, int cantidad) in ItemsDePrueba())
      {
        var calc = await _nocon.CalcularArticuloEnComprobanteAsync(new()
        {
          CodigoComprobante = Turno.Tienda.Compro,
          NroCliente = cliente.Numint,
          CodigoArticulo = codigo,
          Cantidad = cantidad,
          NroLista = Turno.Tienda.Lista,
          NroDeposito = Turno.Tienda.Deposito
        }, Turno.Alias);
        LineaArticuloDTO? art = calc.Articulo;
        // If the calculation returns no article, the line still shows, with its code as the name
        // and price 0. It then adds nothing to the total.
        items.Add((codigo, art?.Descripcion ?? codigo, cantidad, art is null ? 0 : (conIva ? art.PrecioFinal : art.PrecioUnitario)));
      }
    }
    else
    {
      // Only the store's voucher code is passed. The customer is not part of this request.
      ComprobanteNoContableEnCarritoDTO resumen = await _carrito.ObtenerComprobanteNoConEnCarrito(new() { ["COMPROBANTE"] = Turno.Tienda.Compro });
      foreach (LineaCarritoConArticuloDTO l in resumen.LineasArticulos)
        items.Add((l.Articulo.CodigoArticulo, l.Articulo.Descripcion, l.Cantidad, conIva ? l.Articulo.PrecioFinal : l.Articulo.PrecioUnitario));
    }
    // With an empty cart the total and VAT lines are never written.
    if (items.Count == 0) return "El carrito está vacío.";
    var sb = new StringBuilder("Carrito:\n");
    // Quantities are printed in es-AR, with up to two decimals, so 2.5 shows as "2,5". Each
    // subtotal is unit price × quantity, so 3 × 1200 gives 3600.
    foreach (var l in items)
      sb.Append($"• {l.Cantidad.ToString("0.##", CultureInfo.GetCultureInfo("es-AR"))} × {l.Nombre} ({l.Codigo}) · {WiaTexto.Plata(l.Unitario)} c/u · {WiaTexto.Plata(l.Unitario * l.Cantidad)}\n");
    sb.Append("Total: ").Append(WiaTexto.Plata(items.Sum(l => l.Unitario * l.Cantidad)));
    // The text says whether the prices include VAT or have it on top. This follows the same flag
    // that chose the final or the unit price.
    sb.Append(conIva ? " con IVA" : " + IVA");
    return sb.ToString();
  }

  // El carrito de la prueba (clave alias+línea+cliente): lo que acumula el modelo.
  // Cada uso le renueva el vencimiento.
  private Dictionary<string, int> ItemsDePrueba()
  {
    var clave = $"{Turno.Alias}|{Turno.Linea.Id}|{Turno.Cliente?.Numint}";
    // An expired entry is not reused: a fresh dictionary replaces it. Its comparer ignores case,
    // so "ab1" and "AB1" are one item in the test cart.
    var items = DePrueba.TryGetValue(clave, out var viejo) && viejo.Expira > DateTime.UtcNow
      ? viejo.Items : new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    // The entry is written back on every call, including `ver`. Any use pushes the expiry two
    // hours from now.
    DePrueba[clave] = (items, DateTime.UtcNow.AddHours(2));
    return items;
  }
}
