using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.MercadoLibre;

namespace SabioAPI.Services.MercadoLibre;

public sealed partial class MercadoLibreVentasErp : IMercadoLibreVentasErp
{
    // Si ya hay un comprobante en el ERP, se reutiliza en lugar de grabar otro: cubre
    // el caso de una venta cuya grabación se cortó justo antes de marcarla como
    // grabada, y también el de una venta existente en el ERP cuando se arranca.
    private async Task<string?> RecuperarComprobanteExistenteAsync(string alias,
        MercadoLibreVentaDTO venta, CancellationToken ct)
    {
        // An order number that is null or not positive cannot match any record, so nothing is
        // recovered.
        if (venta.PedidoNumint is not > 0)
            return null;

        await using var db = dbFactory.CreateDbContext(alias);

        var yaHayComprobante = await db.Movnocontables.AsNoTracking()
            .Where(m => m.Numint == venta.PedidoNumint)
            .Select(m => new { m.Compro, m.Fecanu })
            .FirstOrDefaultAsync(ct);
        // Only an invoice that is not annulled is recovered; with no row, or one that carries an
        // annulment date, a new invoice is issued instead.
        if (yaHayComprobante is not { Fecanu: null })
            return null;

        var letraExistente = await db.Comprobantes.AsNoTracking()
            .Where(c => c.Codigo == yaHayComprobante.Compro).Select(c => c.Tipo).FirstOrDefaultAsync(ct);
        return await borrado.AnularRecuperarAsync(alias, venta.PedidoNumint.Value,
            "MOVNOCONTABLES", yaHayComprobante.Compro.Trim(), letraExistente, anular: false);
    }

    // El RECIBO del cobro del comprobante: los renglones del pedido no se cobran uno por
    // uno — se cobra el comprobante, por su total, por la cuenta del cliente.
    private async Task<MercadoLibreGrabado?> RegistrarCobroAsync(string alias,
        QuataTia.DTOs.MercadoLibre.MercadoLibreReglasDTO reglas, MercadoLibreVentaDTO venta, CancellationToken ct)
    {
        // Without a collection bank account, a receipt type or an invoice entry for the sale, the
        // receipt is not recorded and null is returned.
        if (reglas.CuentaBancariaCobro is not short cuentaBanco
            || string.IsNullOrWhiteSpace(reglas.ComprobanteCobro)
            || venta.FacturaAsiento is not int asiento)
            return null;

        await using var db = dbFactory.CreateDbContext(alias);

        var factura = await db.Movcontables.AsNoTracking()
            .Where(m => m.Asient == asiento)
            .Select(m => new { m.Compro, m.Ctacte, m.Total, m.Forpag, m.Fecanu })
            .FirstOrDefaultAsync(ct);
        // An annulled invoice has nothing to collect, and payment method 1 is skipped, so the
        // receipt is only recorded for the other methods.
        if (factura is not { Fecanu: null } || factura.Forpag == 1)
            return null;

        var turnoCaja = reglas.CajaCobro is short cajaCobro
            ? await cobros.ObtenerTurnoCajaAbiertaAsync(cajaCobro)
            : 0;
        // A zero shift means no open register for the user, or no register configured; the reason
        // is returned as a message, without recording anything.
        if (turnoCaja == 0)
            return new MercadoLibreGrabado(null, null,
                reglas.CajaCobro is short cajaSinTurno
                    ? $"la caja {cajaSinTurno} no tiene un turno abierto (o el usuario no la puede usar): abrilo en Cajas y tocá «Registrar el cobro»."
                    : "falta la caja del recibo: elegila en Ajustes, en Ventas y facturación.",
                null);

        // Se COBRA el comprobante grabado: aplicación por su asiento/documento,
        // como el cobro por defecto del POS.
        var comprobanteCobro = reglas.ComprobanteCobro.Trim();
        // The idempotency key is built from the alias and the sale id, so a retry of the same sale
        // reuses the same key.
        var cobro = await cobros.GrabarComprobanteCobroPagoAsync(new ComprobanteContableRequestDTO
        {
            CodigoComprobante = comprobanteCobro,
            TurnoCaja = turnoCaja,
            IdempotencyKey = $"mercadolibre-cobro-{alias}-{venta.Id}",
            Fecha = DateTime.Today,
            Cuenta = factura.Ctacte,
            MontoTotal = factura.Total,
            Obsolmedorn = $"Cobro de la venta de Mercado Libre {venta.Id} ({venta.Factura})",
            Transferencias =
            [
                new TransferenciaLineaDTO
                {
                    NumeroCuentaBanco = cuentaBanco,
                    Fecha = venta.Fecha.Date,
                    Monto = factura.Total,
                    Pesos = factura.Total,
                    Obsolmedorn = $"Mercado Libre {venta.Id}",
                },
            ],
            Aplicaciones =
            [
                new AplicacionLineaDTO
                {
                    // The whole invoice total is applied to its own entry, so the transfer, the
                    // receipt total and the applied amount always match.
                    Asient = asiento,
                    Aplica = factura.Total,
                    Compro = factura.Compro.Trim(),
                },
            ],
        });

        // A reported success that still has no entry number above zero counts as rejected.
        if (!cobro.Success || cobro.NumeroAsiento <= 0)
            return new MercadoLibreGrabado(null, null, cobro.Error?.Detail ?? "el ERP no aceptó el recibo.", null);
        return new MercadoLibreGrabado(MercadoLibreVentasErp.Numero(comprobanteCobro, cobro.NroComprobante),
            cobro.NumeroAsiento, null, null);
    }
}
