using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Tiendanube;
using System.Globalization;
using System.Text.Json.Nodes;

namespace SabioAPI.Services.Tiendanube;

public sealed partial class TiendanubeFacturacion
{
    /// <summary>
    /// Cobra la factura de un pedido que la tienda ya marcó como pagado. El cobro entra como cupón
    /// de tarjeta o en la cuenta bancaria. Después queda anotado en la actividad y en el pedido de
    /// la tienda.
    /// </summary>
    public async Task<string?> FacturarAsync(string? alias, TiendanubeConexion conexion, TiendanubePedidoErp registro, TiendanubeReglasDTO reglas, CancellationToken ct)
    {
        // Nothing to collect if the invoice was paid in cash or already has a receipt or credit
        // note. A voucher type and at least one destination (card or bank account) are also
        // required.
        if (registro.FacturaContado || registro.ReciboAsiento > 0 || registro.NotaCreditoAsiento > 0
            || (reglas.CuentaBancariaCobro is null && reglas.TarjetaCobro is null)
            || string.IsNullOrWhiteSpace(reglas.ComprobanteCobro))
            return null;

        // The payment status is read fresh from the store rather than taken from the stored
        // record, so only orders the store reports as "paid" are collected.
        var orden = await _app.Api(conexion.TiendaId, conexion.Token).LeerAsync($"orders/{registro.Id}", ct) as JsonObject;
        if (orden is null || TiendanubeApp.Texto(orden["payment_status"]) != "paid")
            return null;

        await using var db = _dbFactory.CreateDbContext(alias);
        var factura = await db.Movcontables.AsNoTracking()
            .Where(m => m.Asient == registro.FacturaAsiento)
            .Select(m => new { m.Compro, m.Ctacte, m.Total, m.Fecanu })
            .FirstOrDefaultAsync(ct);
        // Sin factura, o con la factura anulada, no hay nada que cobrar.
        if (factura is null || factura.Fecanu is not null)
            return null;

        var cupon = await CuponAsync(db, reglas, orden, registro, factura.Total, ct);
        // With no card voucher, the payment can only go to the bank account. If that is also
        // missing, nothing is recorded.
        if (cupon is null && reglas.CuentaBancariaCobro is null)
            return null;

        // The payment is dated on the store's payment day, falling back to today when paid_at is
        // missing.
        var fecha = TiendanubePedidosErp.Fecha(orden["paid_at"])?.Date ?? DateTime.Today;
        var error = await CobrarAsync(alias, reglas, reglas.ComprobanteCobro, reglas.CuentaBancariaCobro, cupon, registro,
            factura.Compro.Trim(), factura.Ctacte, factura.Total, fecha, ct);
        // On failure, neither the activity log nor the store note is written.
        if (error is not null)
            return $"No se pudo registrar el cobro: {error}";

        _actividad.Registrar(alias, new TiendanubeActividadDTO
        {
            Sentido = TiendanubeSentido.Interno,
            Resultado = TiendanubeResultado.Ok,
            Que = $"Pedido #{registro.Numero} cobrado",
            Detalle = $"{registro.Recibo}: lo cobrado por la tienda entró {(cupon is not null ? "como cupón de la tarjeta" : "a la cuenta bancaria")} y canceló {registro.Factura}.",
            Evento = "order/cobro",
            Recurso = registro.Id.ToString(CultureInfo.InvariantCulture),
        });

        await AnotarEnLaTiendaAsync(_app.Api(conexion.TiendaId, conexion.Token), registro.Id, Anotacion(registro), ct);
        // Null means either collected or skipped; only failures return a message.
        return null;
    }
}
