/*
 * Issues the invoice for a Mercado Libre sale whose order is already in the ERP, or returns the
 * invoice already recorded for it. It stops with a user-facing message when the settings or data
 * don't allow it. It checks for an existing invoice through the sale's mark, then loads the order
 * header and lines and builds a sale request from them. When the sale is paid and the rules allow
 * it, it books a bank transfer as payment, falling back to current account if the payment part is
 * rejected.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.MercadoLibre;
using SabioDbContext;

namespace SabioAPI.Services.MercadoLibre;

public sealed partial class MercadoLibreVentasErp
{
    /// <summary>
    /// Hace la factura del pedido de la venta con el plan que ya decidió el centro de ventas.
    /// Si la venta ya tiene su factura grabada, devuelve esa.
    /// </summary>
    public async Task<MercadoLibreGrabado> FacturarAsync(
        string alias, MercadoLibreVentaDTO venta, MercadoLibreReglasDTO reglas, CancellationToken ct = default)
    {
        // Without an invoice voucher code in the rules nothing can be issued, so this returns a
        // message with no number or entry.
        if (string.IsNullOrWhiteSpace(reglas.ComprobanteFactura))
            return new MercadoLibreGrabado(null, null,
                "No hay un comprobante de factura para las ventas: elegilo en Ajustes.");

        // A null, zero or negative order number all mean the sale has no order yet.
        if (venta.PedidoNumint is not > 0)
            return new MercadoLibreGrabado(null, null,
                "La venta todavía no entró al ERP como pedido.");

        string factura = reglas.ComprobanteFactura.Trim();
        // The mark is stored as the invoice's Nrodes, and it is how the duplicate check below
        // finds an earlier invoice for this same sale.
        string marca = Marca(venta.Id);

        // One context per alias, disposed when the method returns.
        await using SabioDbContext.SabioDbContext context = dbFactory.CreateDbContext(alias);

        // Ya facturada: la factura lleva la marca de la venta y no está anulada.
        var yaGrabada = await context.Movcontables.AsNoTracking()
            .Where(m => m.Compro == factura && m.Nrodes == marca && m.Fecanu == null)
            .Select(m => new { m.Asient, m.Nrocom })
            .FirstOrDefaultAsync(ct);

        // Returning the recorded invoice makes repeated calls for the same sale harmless: an
        // invoice with the same voucher and mark that is not annulled counts as done.
        if (yaGrabada != null)
            return new MercadoLibreGrabado(Numero(factura, yaGrabada.Nrocom), yaGrabada.Asient, null, null);

        // The cast to int? lets the query compare against the nullable order number.
        MovnocontablesModel? cab = await context.Movnocontables.AsNoTracking()
            .FirstOrDefaultAsync(m => (int?)m.Numint == venta.PedidoNumint, ct);

        // An annulled order is treated the same as a missing one.
        if (cab == null || cab.Fecanu != null)
            return new MercadoLibreGrabado(null, null,
                "El pedido de la venta no está (o está anulado).");

        ComprobanteConfigDTO plan = await sistema.GetConfigComprobanteContableAsync(alias, factura);
        // Vouchers whose number is typed in from paper can't be numbered automatically.
        if (plan.EsTipnumIngresado)
            return new MercadoLibreGrabado(null, null,
                $"{factura} lleva el número del papel: no se puede facturar solo. Elegí otro comprobante en Ajustes.");

        Dictionary<string, ComprobantesModel> comprobantes = await sistema.GetComprobantesAsync(alias);
        int? clase = comprobantes.GetValueOrDefault(factura)?.Libiva;

        // Class 3 forces discrimination. Because of the short-circuit, the account lookup in
        // DiscriminaAsync only runs for other classes or unknown vouchers.
        bool discrimina = clase == 3 || await DiscriminaAsync(context, cab.Ctacte, ct);

        List<string> reglasPlan = await ReglasComprobantesAsync(context, ct);
        // There must be a configured rule linking the order's voucher to the invoice voucher.
        if (!HayRegla(reglasPlan, cab.Compro, factura))
            return new MercadoLibreGrabado(null, null, FaltaRegla(cab.Compro, factura));

        // Lines with Eshijo null or false are kept, and only those marked true are skipped. The
        // order by Orden, then Numint, fixes each line's Origen index below.
        List<DetmovnoconartModel> detalle = await context.Detmovnoconart.AsNoTracking()
            .Where(d => d.Numero == cab.Numint && d.Eshijo != true)
            .OrderBy(d => d.Orden).ThenBy(d => d.Numint)
            .ToListAsync(ct);

        // Cuáles mueven stock: lo dice el artículo.
        List<string> codigos = detalle.Select(d => d.Codart.Trim()).Distinct().ToList();
        // Keys are trimmed and case-insensitive so they match the trimmed line codes. An article
        // that isn't found counts as not moving stock, so its line gets Debe 0.
        Dictionary<string, bool> mueve = await context.Articulos.AsNoTracking()
            .Where(a => codigos.Contains(a.Codigo))
            .ToDictionaryAsync(a => a.Codigo.Trim(), a => a.Muestk ?? false,
                StringComparer.OrdinalIgnoreCase, ct);

        // Origen is the line's zero-based position in the sorted detail, for example 0, 1 and 2
        // for three lines.
        List<GrabarVenComLineaDTO> lineas = detalle.Select((d, orden) => new GrabarVenComLineaDTO
        {
            Tipoes = (short)0,
            Codigo = d.Codart.Trim(),
            Descripcion = d.Descri ?? d.Codart,
            Cantidad = d.Cantid ?? 0,
            Precio = d.Preuni ?? 0,
            Bonifica = d.Descue ?? 0,
            Discrimina = discrimina,
            Debe = mueve.GetValueOrDefault(d.Codart.Trim()) ? 1 : 0,
            Neto = 0,
            Cuenta = null,
            Costo = 0,
            Sector = 0,
            Cencos = d.Cencos,
            Numinv = 0,
            Cuentain = 0,
            Origen = orden,
            Fecha = DateTime.Today,
            Pesos = 0,
        }).ToList();

        // This check has to come before the header, because the header reads lineas[0].
        if (lineas.Count == 0)
            return new MercadoLibreGrabado(null, null, "El pedido no tiene renglones.");

        // La letra sale del talonario que se eligió; las Letras disponibles vienen de ahí.
        string? letra = await ComprobanteLetraTalonarioHelper.ResolverLetraAsync(
            context, factura, plan.Tipo, cab.Ctacte);

        List<ComprobanteLetraTalonarioHelper.TalonarioCandidato> talonarios =
            await ComprobanteLetraTalonarioHelper.ListarTalonariosAsync(context, factura, letra, false);

        // El talonario se sugiere con el punto de venta y el depósito del usuario que apretó el botón.
        int userId = int.TryParse(
            http.HttpContext?.User.Claims
                .FirstOrDefault(c => c.Type == "UserId")?.Value, out int uid) ? uid : 0;
        // userId is 0 when there is no request, no "UserId" claim, or a value that doesn't parse.
        // If no user is found, point of sale and deposit fall back to 0.
        var usuario = await context.Usuarios.AsNoTracking()
            .Where(u => u.Numero == userId)
            .Select(u => new { u.Ptovta, u.Deposi })
            .FirstOrDefaultAsync(ct);

        // A result of 0 means no suitable invoice book was found.
        short talonario = await ComprobanteLetraTalonarioHelper.SugerirTalonarioAsync(
            context,
            talonarios,
            usuario?.Ptovta ?? 0,
            usuario?.Deposi ?? 0,
            plan.TalonarioPorDefecto,
            true);

        // The letter is added to the message only when it was resolved, for example "No hay un
        // talonario para FAC letra B.".
        if (talonario == 0)
            return new MercadoLibreGrabado(null, null,
                $"No hay un talonario para {factura}" +
                (string.IsNullOrEmpty(letra) ? "" : $" letra {letra}") +
                ". Configuralo en el comprobante.");

        // The idempotency key is fixed per alias and sale, so a repeated submission can be
        // recognised. The price list defaults to 1 when the order has none, and the plan's default
        // deposit takes precedence over the order's.
        GrabarVenComRequest request = new GrabarVenComRequest
        {
            CodigoComprobante = factura,
            IdempotencyKey = $"mercadolibre-factura-{alias}-{venta.Id}",
            Cabecera = new GrabarVenComCabeceraDTO
            {
                Cuenta = cab.Ctacte,
                Fecha = DateTime.Today,
                Lispre = cab.Lispre > 0 ? cab.Lispre : (short)1,
                Vendedor = cab.Vended,
                Deposito = plan.DepositoXDef > 0 ? (short)plan.DepositoXDef : cab.Deposi,
                Cencos = lineas[0].Cencos,

                // 2 = Cuenta corriente.
                Forpag = 2,
                Obsolmedorn = $"Venta de Mercado Libre {venta.Id} de {venta.Comprador}.",
                Talonario = talonario,
                TalonarioLetra = talonarios
                    .FirstOrDefault(t => t.Numero == talonario)?.Letra ?? letra,
                Nrodes = marca,
                NombreConsumidorFinal = venta.Fiscal?.Letra == "B"
                    ? venta.Fiscal.Nombre
                    : null,
            },
            Lineas = lineas,
        };

        // Set only when a transfer was actually attached, and it alone allows the current-account
        // retry below.
        bool pagoVaImputadoAlCuentaCorriente = false;

        // Si la venta se cobró, el cobro va con la caja de este turno.
        int idTurnoCaja = venta.Estado == "paid" && reglas.CuentaBancariaCobro.HasValue
                                                 && reglas.CajaCobro is short cajaCobro
            ? await cobros.ObtenerTurnoCajaAbiertaAsync(cajaCobro)
            : 0;

        // All three must hold. idTurnoCaja is positive only if CajaCobro was also set and a shift
        // is open for that cash box.
        if (venta.Estado == "paid" && reglas.CuentaBancariaCobro is short cuentaCobro && idTurnoCaja > 0)
        {
            // El cobro entra por transferencia solo si el comprobante la admite.
            VenComMediosContadoDTO medios = await ComprobantesContablesService
                .ObtenerMediosContadoVentaAsync(context, factura, plan);

            // Switching to Forpag 1 ties the sale to the open shift, and the transfer is for the
            // full order total (0 when the total is null).
            if (medios.AdmiteTransferencias)
            {
                pagoVaImputadoAlCuentaCorriente = true;
                request.Cabecera.Forpag = 1;
                request.Cabecera.TurnoCaja = idTurnoCaja;
                request.Transferencias = new List<TransferenciaLineaDTO>
                {
                    new TransferenciaLineaDTO
                    {
                        NumeroCuentaBanco = cuentaCobro,
                        Fecha = venta.Fecha.Date,
                        Monto = cab.Total ?? 0,
                        Pesos = cab.Total ?? 0,
                        Obsolmedorn = $"Mercado Libre {venta.Id}",
                    }
                };
            }
        }

        GrabarVenComResponse respuesta = await contables.GrabarComprobanteVentaAsync(request);

        // The retry happens only when the failure is in the payment tab. It clears the transfer
        // and uses a new key, so it isn't taken for the first attempt.
        if (pagoVaImputadoAlCuentaCorriente && !respuesta.Success
                                            && respuesta.ErroresCampos.Any(e => e.Tab == "pago"))
        {
            request.Cabecera.Forpag = 2;
            request.Cabecera.TurnoCaja = 0;
            request.Transferencias = null;
            request.IdempotencyKey = $"mercadolibre-factura-{alias}-{venta.Id}-ctacte";
            respuesta = await contables.GrabarComprobanteVentaAsync(request);
        }

        // Success needs a positive entry number as well. Failures are checked in order: a CAE
        // authorised but not recorded, then an uncertain result, then the first error detail
        // available.
        return respuesta.Success && respuesta.NumeroAsiento > 0
            ? new MercadoLibreGrabado(Numero(factura, respuesta.Nrocom), respuesta.NumeroAsiento, null, respuesta.Cae)
            // ARCA autorizó pero el ERP no lo guardó: avisarle al usuario para
            // que no facture la misma venta de nuevo.
            : respuesta.CaeAutorizadoSinGrabar
                ? new MercadoLibreGrabado(null, null,
                    "ARCA autorizó el CAE pero la factura no se pudo grabar. No la hagas a mano: avisá a soporte.")
            // El corte entre ARCA y grabar: se sabe que hay que mirar antes de repetir.
            : respuesta.ResultadoIncierto
                ? new MercadoLibreGrabado(null, null,
                    "Se cortó la conexión al grabar la factura y no se sabe si quedó. Fijate en la consulta antes de repetir.")
            : new MercadoLibreGrabado(null, null,
                "El ERP no grabó la factura: " +
                (respuesta.Error?.Detail
                    ?? respuesta.ErroresValidacion.FirstOrDefault()
                    ?? respuesta.ErroresCampos.FirstOrDefault()?.Mensaje
                    ?? "no dijo por qué."));
    }
}
