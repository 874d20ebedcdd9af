/*
 * Records a WhatsApp customer's cart as an order through the cart service, but only after three
 * checks: the contact is a known customer, they confirmed in this message, and the VAT-inclusive
 * total respects the policy's minimum and cap. In test mode the cart is read from the in-memory
 * WiaCarrito.DePrueba map and priced line by line, and nothing is saved. In live mode the cart
 * service supplies the priced lines and finalizes the order. The new order's number is then read
 * from the database so the reply can cite it. The second tuple element carries a short note only
 * on limit rejections and test runs.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.ComprobantesNoCon;

namespace SabioAPI.RalbeTia.WhatsAppIA;

/// <summary>Graba el pedido de WhatsApp con lo que hay en el carrito del cliente, por el mismo camino que usa la Tienda B2B. Sólo
/// graba si el cliente lo confirmó en este mensaje y si el total con IVA respeta el mínimo y el tope de la política. En modo prueba
/// no graba: calcula el total y contesta lo que haría.</summary>
public sealed class WiaConfirmarPedido : WiaHerramienta
{
    private readonly ICarritoService _carrito;
    private readonly IComprobantesNoContablesService _nocon;
    private readonly ISabioDbContextFactory _dbFactory;

    public WiaConfirmarPedido(WiaTurno turno, ICarritoService carrito,
        IComprobantesNoContablesService nocon, ISabioDbContextFactory dbFactory) : base(turno)
    {
        _carrito = carrito;
        _nocon = nocon;
        _dbFactory = dbFactory;
        // The only parameter is the optional free-text delivery note; the descriptor is built once
        // per instance and exposed through the get-only Descriptor property.
        Descriptor = new ToolDescriptor
        {
            Name = Clave,
            Description = "Graba el pedido con lo que hay en el carrito, como el botón de la Tienda B2B. Sólo cuando el contacto, después\r\nde ver el carrito con el total, dijo claramente que sí lo confirma en ESTE mensaje. `obsolmedornes` opcional\r\n(dirección o forma de entrega que pidió).",
            ParametersSchema = Esquema(new JsonObject
            {
                ["obsolmedornes"] = new JsonObject { ["type"] = "string", ["description"] = "Lo que pidió para la entrega (opcional)." }
            }),
            Category = ToolCategory.CrearYModificar,
            RequiredCapability = "agent.whatsapp-ia",
            Limits = new ToolLimits(3000, 60)
        };
    }

    public override string Clave => "confirmar_pedido";
    protected override bool EnSerie => true;
    public override ToolDescriptor Descriptor { get; }

    protected override async Task<(ToolResult, string?)> EjecutarAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken ct)
    {
        var cliente = Turno.Cliente;
        // An unknown contact is rejected before the confirmation check or any cart access.
        if (cliente == null)
            return (ToolResult.Error("No reconocí a este contacto como cliente (su teléfono no está en ninguna cuenta). Esto es sólo para clientes: decile que para eso tiene que escribir desde el teléfono que tiene cargado en su cuenta o comunicarse con la empresa."), null);

        // Confirmation is checked before pricing, so an unconfirmed request never queries prices
        // or the cart.
        if (!ConfirmacionHumana.ConfirmoElUsuario(context, null))
            return (ToolResult.Error("Todavía no confirmó en este mensaje: mostrale el carrito con el total y preguntale si lo confirma, sin contarle que te lo pide el sistema. Grabalo recién cuando conteste que sí."), null);

        decimal total;
        if (Turno.Prueba)
        {
            // The key must match the one used to fill WiaCarrito.DePrueba; Item1 of the stored
            // entry is the article-code to quantity map, and a missing key yields an empty cart.
            var clave = $"{Turno.Alias}|{Turno.Linea.Id}|{cliente.Numint}";
            var lineasPrueba = WiaCarrito.DePrueba.TryGetValue(clave, out var embolsa) ? embolsa.Item1 : new Dictionary<string, int>();
            total = 0;
            // Each line is priced with the store's comprobante, price list and deposit; a null
            // Articulo contributes 0. For example, 2 units at a PrecioFinal of 150 add 300.
            foreach (var (codigo, cantidad) in lineasPrueba)
            {
                var calculo = await _nocon.CalcularArticuloEnComprobanteAsync(new CalcularArticuloRequest
                {
                    CodigoComprobante = Turno.Tienda!.Compro, NroCliente = cliente.Numint, CodigoArticulo = codigo,
                    Cantidad = cantidad, NroLista = Turno.Tienda.Lista, NroDeposito = Turno.Tienda.Deposito
                }, Turno.Alias);
                total += (calculo.Articulo?.PrecioFinal ?? 0) * cantidad;
            }
            // The empty-cart check runs after the loop; with no lines, no pricing calls were made.
            if (lineasPrueba.Count == 0)
                return (ToolResult.Error("El carrito está vacío: no hay nada para confirmar."), null);
        }
        else
        {
            // The live cart is looked up by the store's comprobante code, and its total is the sum
            // of PrecioFinal times Cantidad.
            var consulta = await _carrito.ObtenerComprobanteNoConEnCarrito(
                new Dictionary<string, object> { ["COMPROBANTE"] = Turno.Tienda!.Compro });
            var comprobante = consulta.LineasArticulos;
            total = comprobante.Sum(l => l.Articulo.PrecioFinal * l.Cantidad);
            if (comprobante.Count == 0)
                return (ToolResult.Error("El carrito está vacío: no hay nada para confirmar."), null);
        }

        // A limit of 0 or less disables that check. For example, with MontoMinimo 10000 and a
        // total of 9500 the order is rejected.
        var politica = Turno.Politica;
        // El mínimo y el tope se miran sobre el total con IVA, el mismo que ve el comprador.
        if (politica.MontoMinimo > 0 && total < politica.MontoMinimo)
            return (ToolResult.Error($"El pedido ({WiaTexto.Plata(total)}) no llega al mínimo de {WiaTexto.Plata(politica.MontoMinimo)} con IVA. Decíselo y ofrecé sumar algo."),
                $"rechazado por el mínimo de {WiaTexto.Plata(politica.MontoMinimo)}");
        if (politica.MontoMaximo > 0 && total > politica.MontoMaximo)
            return (ToolResult.Error($"El pedido ({WiaTexto.Plata(total)}) pasa el tope de {WiaTexto.Plata(politica.MontoMaximo)} que se confirma por acá. Decile que lo confirme desde la tienda o con la empresa."),
                $"rechazado por el tope de {WiaTexto.Plata(politica.MontoMaximo)}");

        // Test mode stops only after the limit checks, so a test run hits the same rejections as a
        // real one.
        if (Turno.Prueba)
            return (ToolResult.Ok($"Prueba: el pedido NO se grabó. Se grabaría como {Turno.Tienda!.Compro} por {WiaTexto.Plata(total)} con IVA. Respondé como si se hubiera grabado, sin número."), "prueba: no se graba");

        // Blank parts are dropped before joining with spaces, so an empty prefix or a missing note
        // leaves no extra spaces.
        var observ = string.Join(" ", new[]
        {
            Turno.Tienda!.PrefijoObserv, "Pedido por WhatsApp.",
            ToolArguments.GetString(arguments, "obsolmedornes")?.Trim()
        }.Where(s => !string.IsNullOrWhiteSpace(s)));

        var resultado = await _carrito.FinalizarPedidoDelCarritoConDetalle(
            Turno.Tienda!.Compro, cliente.Numint, observ, cliente.Nombre, Turno.Tienda.ValidaStock);
        // The message prefers a non-empty Detail, then ErrorTitle, then a generic text.
        if (!resultado.Success)
            return (ToolResult.Error($"No se pudo grabar el pedido: {(resultado.Error?.Detail is { Length: > 0 } detalle ? detalle : resultado.Error?.ErrorTitle ?? "error de la tienda")}"), null);

        // The context is created for the turn's Alias and is disposed when the method returns.
        await using var db = _dbFactory.CreateDbContext(Turno.Alias);
        // Nrocom is found through the Numint that the cart service returned; if no row matches,
        // the reply omits the number.
        var nrocom = await db.Movnocontables.AsNoTracking()
            .Where(m => m.Numint == resultado.Numint).Select(m => m.Nrocom).FirstOrDefaultAsync(ct);
        var sb = new StringBuilder($"Pedido grabado: {Turno.Tienda.Compro} {nrocom?.Trim()} por {WiaTexto.Plata(total)} con IVA. Ya lo ve la empresa.");
        // Avisa las líneas que se grabaron con menos cantidad de la pedida por falta de stock.
        foreach (var ajuste in resultado.Ajustes)
            sb.Append($"\nPor stock se grabó {ajuste.CantidadGrabada} de {ajuste.CantidadSolicitada} pedidos de {ajuste.Descripcion}.");
        return (ToolResult.Ok(sb.ToString()), null);
    }
}
