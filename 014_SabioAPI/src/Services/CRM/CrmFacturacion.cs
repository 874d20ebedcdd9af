/*
 * Turns a CRM ticket into a sale invoice in the ERP and, when a credited payment comes with it,
 * into a receipt that applies that payment; it also lists an account's pending documents to
 * compute its overdue balance and to collect it. FacturarAsync opens the alias's database, reads
 * the quote stored under the ticket mark, builds the invoice request and records it through the
 * accounting service. When the payment was not collected inside the invoice itself, the receipt
 * goes through GrabarReciboAsync, which CobrarSaldoAsync also uses. The mark from Marca links the
 * quote and the invoice, so a repeated call returns the invoice already recorded.
 */
using System.Collections.Immutable;
using Microsoft.EntityFrameworkCore;
using SabioDbContext;
using SabioAPI.Services.Domain;
using SabioAPI.Services.MercadoLibre;
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Convierte un ticket del CRM en factura y su recibo en el ERP.
///
/// Factura lo que <c>cotizar</c> desarmó (MovNoContables + DetMovNoConArt).
///
/// No repite lógica que ya viva en los servicios: caja abierta
/// (ObtenerTurnoCajaAbiertaAsync), grabación de la factura
/// (GrabarComprobanteVentaAsync) y aplicación del recibo
/// (GrabarComprobanteCobroPagoAsync).
///
/// El comprobante de factura y el de recibo se eligen en CRM › Ajustes › Cobros.
/// </summary>
public sealed class CrmFacturacion
{
    /// <summary>
    /// Injected services; the database context is created per call from the alias, while cash
    /// turns, receipts and invoice recording go through the other services.
    /// </summary>
    private readonly ISabioDbContextFactory              _dbFactory;
    private readonly IComprobantesContablesService       _contables;
    private readonly ICobrosPagosService                 _cobros;
    private readonly ISistemaConfigService               _sistema;
    private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor _http;

    public CrmFacturacion(ISabioDbContextFactory dbFactory, IComprobantesContablesService contables,
        ICobrosPagosService cobros, ISistemaConfigService sistema, Microsoft.AspNetCore.Http.IHttpContextAccessor http)
    {
        _dbFactory = dbFactory;
        _contables = contables;
        _cobros    = cobros;
        _sistema   = sistema;
        _http      = http;
    }

    /// <summary>Marca que liga la factura al ticket (Nrodes), para no
    /// facturarlo dos veces.</summary>
    public static string Marca(int ticket) => $"CRMT:{ticket}";

    /// <summary>
    /// Factura lo que la venta desarmó. Si encuentra una igual ya hecha, no
    /// duplica: devuelve esa.
    /// </summary>
    public async Task<CrmFacturaGrabada> FacturarAsync(string alias, int venta,
        CrmCobrosReglasDTO reglas, CrmPagoAcreditado? pago, CancellationToken ct = default)
    {
        // A missing invoice code stops everything before the database is opened; the same Problema
        // shape is returned for every business failure.
        if (string.IsNullOrWhiteSpace(reglas.ComprobanteFactura))
            return Problema("Falta elegir la factura en CRM › Ajustes › Cobros.");

        string factura = reglas.ComprobanteFactura.Trim();
        string marca   = Marca(venta);

        await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);

        // Idempotency check: a non-annulled document of this invoice code whose Nrodes carries the
        // ticket mark is returned as-is, with the last flag true, and nothing new is recorded.
        var existente = await db.Movcontables.AsNoTracking()
            .Where(m => m.Compro == factura && m.Nrodes == marca && m.Fecanu == null)
            .Select(m => new { m.Asient, m.Nrocom })
            .FirstOrDefaultAsync(ct);
        if (existente is not null)
            return new CrmFacturaGrabada(MercadoLibreVentasErp.Numero(factura, existente.Nrocom),
                existente.Asient, null, null, null, null, true);

        // The quote header is found by the mark in Atenci, and the highest Numint wins, so if the
        // ticket was quoted several times only the latest non-annulled quote is invoiced.
        MovnocontablesModel? cab = await db.Movnocontables.AsNoTracking()
            .Where(m => m.Atenci == marca && m.Fecanu == null)
            .OrderByDescending(m => m.Numint)
            .FirstOrDefaultAsync(ct);
        if (cab is null)
            return Problema("La venta no tiene presupuesto: cotizala para saber qué se factura.");

        ComprobanteConfigDTO comp = await _sistema.GetConfigComprobanteContableAsync(alias, factura);
        // Invoice types whose number is typed from paper cannot be numbered automatically, so they
        // are refused here.
        if (comp.EsTipnumIngresado)
            return Problema($"{factura} lleva el número del papel: no se puede facturar desde el CRM. " +
                            "Elegí otro comprobante en Ajustes › Cobros.");

        short? libIva = (await _sistema.GetComprobantesAsync(alias)).GetValueOrDefault(factura)?.Libiva;
        // VAT is itemised when the configured VAT book is 3 or when DiscriminaAsync says so for
        // the customer account; the second query only runs if the first test fails.
        bool discrimina = libIva == 3 || await MercadoLibreVentasErp.DiscriminaAsync(db, cab.Ctacte, ct);

        // When a rule links the quote's document type to this invoice, each invoice line keeps the
        // Numint of its quote line as NumintOrigen; otherwise NumintOrigen is 0.
        bool aplica = MercadoLibreVentasErp.HayRegla(
            await MercadoLibreVentasErp.ReglasComprobantesAsync(db, ct), cab.Compro, factura);

        // Child lines (Eshijo true) are left out; ordering by Orden and then Numint fixes the
        // sequence used to renumber the invoice lines.
        List<DetmovnoconartModel> detalle = await db.Detmovnoconart.AsNoTracking()
            .Where(d => d.Numero == cab.Numint && d.Eshijo != true)
            .OrderBy(d => d.Orden).ThenBy(d => d.Numint)
            .ToListAsync(ct);

        // Codes are trimmed before the lookup and the dictionary ignores case, so a padded or
        // differently cased code still finds its article's stock flag.
        List<string> codigos = detalle.Select(d => d.Codart.Trim()).Distinct().ToList();
        Dictionary<string, bool> mueve = await db.Articulos.AsNoTracking()
            .Where(a => codigos.Contains(a.Codigo))
            .ToDictionaryAsync(a => a.Codigo.Trim(), a => a.Muestk.GetValueOrDefault(), StringComparer.OrdinalIgnoreCase, ct);

        // Orden is renumbered 1, 2, 3… in the sorted order; nulls become 0, and zero or missing
        // price list, cost centre, location and presentation become 1. An article not found in
        // mueve is treated as moving stock.
        List<GrabarVenComLineaDTO> lineas = detalle.Select((d, i) => new GrabarVenComLineaDTO
        {
            Orden          = (short)(i + 1),
            Codart         = d.Codart.Trim(),
            Descri         = d.Descri,
            Cantid         = d.Cantid ?? 0,
            Preuni         = d.Preuni ?? 0,
            Iva            = d.Iva ?? 0,
            Descue         = d.Descue ?? 0,
            Strdes         = d.Strdes,
            Lispre         = d.Lispre > 0 ? d.Lispre : (short)1,
            Cosrep         = d.Cosrep ?? 0,
            Impint         = d.Impint ?? 0,
            Cencos         = d.Cencos > 0 ? d.Cencos : (short)1,
            Ubicar         = d.Ubicar > 0 ? d.Ubicar : 1,
            Presen         = d.Presen > 0 ? d.Presen.Value : 1,
            DiscriminaIva  = discrimina,
            MueveStock     = mueve.GetValueOrDefault(d.Codart.Trim(), true),
            NumintOrigen   = aplica ? d.Numint : 0,
        }).ToList();
        // Checked before the header uses lineas[0].Cencos, which would otherwise fail on an empty
        // list.
        if (lineas.Count == 0)
            return Problema("El presupuesto de la venta no tiene renglones.");

        string? letra = await ComprobanteLetraTalonarioHelper.ResolverLetraAsync(
            db, factura, comp.Tipo, cab.Ctacte);
        IReadOnlyList<ComprobanteLetraTalonarioHelper.TalonarioCandidato> talonarios =
            await ComprobanteLetraTalonarioHelper.ListarTalonariosAsync(db, factura, letra, false);

        // The user comes from the UserId claim; if it is missing or not numeric, TryParse leaves
        // userNumber at 0, and with no matching user both point of sale and deposit fall back to 0
        // when suggesting a talonario.
        string? userId = _http.HttpContext?.User.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
        int.TryParse(userId, out int userNumber);
        var usuario = await db.Usuarios.AsNoTracking().Where(u => u.Numero == userNumber)
            .Select(u => new { u.Ptovta, u.Deposi }).FirstOrDefaultAsync(ct);
        short talonario = await ComprobanteLetraTalonarioHelper.SugerirTalonarioAsync(
            db, talonarios, usuario?.Ptovta ?? 0, usuario?.Deposi ?? 0, comp.TalonarioPorDefecto, true);
        // A suggested talonario of 0 means none fits this code and letter, so the error names the
        // letter only when one was resolved.
        if (talonario == 0)
            return Problema($"No hay un talonario para {factura}" +
                            (string.IsNullOrEmpty(letra) ? "" : $" letra {letra}") + ". Configuralo en el comprobante.");

        // Starts as a current-account sale (Forpag 2); the block below switches it to cash only
        // when the payment can be taken inside the invoice. The idempotency key depends only on
        // alias and ticket, so retries of one ticket reuse it. The comprobante's default deposit
        // wins over the quote's when it is positive.
        var req = new GrabarVenComRequest
        {
            CodigoComprobante = factura,
            IdempotencyKey    = $"crm-factura-{alias}-t{venta}",
            Cabecera = new GrabarVenComCabeceraDTO
            {
                Cuenta      = cab.Ctacte,
                Fecha       = DateTime.Today,
                Lispre      = cab.Lispre > 0 ? cab.Lispre : (short)1,
                Vendedor    = cab.Vended,
                Deposito    = comp.DepositoXDef > 0 ? (short)comp.DepositoXDef : cab.Deposi,
                Cencos      = lineas[0].Cencos,
                Forpag      = 2,
                Obsolmedorn = $"Ticket {venta} del CRM" + (pago is null ? "" : $", {pago.Medio}") + ".",
                Talonario   = talonario,
                TalonarioLetra = talonarios.FirstOrDefault(t => t.Numero == talonario)?.Letra ?? letra,
                Nrodes      = marca,
            },
            Lineas = lineas,
        };
        // The quote total, 0 if null, is what the transfer pays and what the receipt applies,
        // rather than a sum of the lines.
        decimal totalCab = cab.Total ?? 0;
        bool seCobroEnOrigen = false;

        // Caja e importe del pago acreditado; si no, el comprobante va a cuenta
        // corriente.
        int turno = pago is not null && pago.BancoDe(reglas) is not null && reglas.Caja is short cajaPago
            ? await _cobros.ObtenerTurnoCajaAbiertaAsync(cajaPago) : 0;

        // Cash sale only if the payment has a bank account, the configured cash box has an open
        // turn, the amount matches the quote total within a cent and the invoice accepts
        // transfers. Example: 1000.004 paid against 1000 differs by 0.004 and qualifies; 999.98
        // differs by 0.02 and goes to current account.
        if (pago?.BancoDe(reglas) is short banco && turno > 0 && Math.Abs(pago!.Importe - totalCab) < 0.01m &&
            (await ComprobantesContablesService.ObtenerMediosContadoVentaAsync(db, factura, comp)).AdmiteTransferencias)
        {
            seCobroEnOrigen = true;
            req.Cabecera.Forpag    = 1;
            req.Cabecera.TurnoCaja = turno;
            req.Transferencias = new List<TransferenciaLineaDTO>(1)
            {
                new()
                {
                    NumeroCuentaBanco = banco,
                    Fecha             = pago.Fecha.Date,
                    Monto             = totalCab,
                    Pesos             = totalCab,
                    Obsolmedorn       = Recortar(pago.Medio),
                }
            };
        }

        // With Forpag 1 the single transfer of totalCab settles the invoice in the same recording,
        // so no receipt follows.
        GrabarVenComResponse r = await _contables.GrabarComprobanteVentaAsync(req);
        // El pago no convalidó: la factura vale más que un error — se graba a
        // cta. cte. y el recibo lo cubre.
        if (seCobroEnOrigen && !r.Success && r.ErroresCampos.Any(e => e.Tab == "pago"))
        {
            // Fallback to current account: transfer and turn are cleared and a different
            // idempotency key is used for this second attempt; seCobroEnOrigen false then sends
            // the flow on to the receipt.
            seCobroEnOrigen = false;
            req.Cabecera.Forpag    = 2;
            req.Cabecera.TurnoCaja = 0;
            req.Transferencias     = null;
            req.IdempotencyKey     = $"crm-factura-{alias}-t{venta}-ctacte";
            r = await _contables.GrabarComprobanteVentaAsync(req);
        }
        // The specific cases come first because in both of them repeating the invoice from here
        // could duplicate it; the generic message then takes the first available detail,
        // validation error or field message.
        if (!r.Success || r.NumeroAsiento <= 0)
        {
            if (r.CaeAutorizadoSinGrabar)
                return Problema("ARCA autorizó el CAE pero la factura no se pudo grabar. No la hagas a mano: avisá a soporte.");
            if (r.ResultadoIncierto)
                return Problema("Se cortó la conexión al grabar la factura y no se sabe si quedó. " +
                                "Fijate en la consulta de comprobantes antes de repetir.");
            return Problema("El ERP no grabó la factura: " +
                            (r.Error?.Detail ?? r.ErroresValidacion.FirstOrDefault()
                                            ?? r.ErroresCampos.FirstOrDefault()?.Mensaje ?? "no dijo por qué."));
        }

        string numero = MercadoLibreVentasErp.Numero(factura, r.Nrocom);
        // Already collected in the invoice, so there is no receipt and no warning.
        if (seCobroEnOrigen)
            return new CrmFacturaGrabada(numero, r.NumeroAsiento, null, r.Cae, null, null, false);

        // Sin pago o sin banco no se arma el recibo: el comprobante queda en
        // cuenta corriente.
        if (pago is null)
            return new CrmFacturaGrabada(numero, r.NumeroAsiento, null, r.Cae, null,
                "Quedó en cuenta corriente: el cobro no pasó por el CRM, registralo con un recibo.", false);
        // The invoice stays recorded even when the receipt cannot be made; the warning says which
        // bank account is missing, depending on whether the payment carries an Operacion.
        if (pago.BancoDe(reglas) is not short banco2)
            return new CrmFacturaGrabada(numero, r.NumeroAsiento, null, r.Cae, null,
                "Quedó en cuenta corriente: falta la cuenta del banco " +
                (pago.Operacion is null ? "de Mercado Pago" : "de las transferencias") + " en Ajustes › Cobros.", false);

        (string? recibo, _, string? problema) = await GrabarReciboAsync(alias, reglas, banco2, pago,
            cab.Ctacte, [new AplicacionLineaDTO { Asient = r.NumeroAsiento, Aplica = Math.Min(pago.Importe, totalCab), Compro = factura }],
            $"Cobro del ticket {pago.Venta} del CRM ({pago.Medio})");

        // The receipt applies at most the invoice total to the new invoice, while its amount is
        // the full payment. Example: 1200 paid on a 1000 invoice applies 1000. A receipt failure
        // is returned as a warning next to a valid invoice.
        return new CrmFacturaGrabada(numero, r.NumeroAsiento, null, r.Cae, recibo,
            problema is null ? null : "Quedó en cuenta corriente: " + problema, false);
    }

    /// <summary>
    /// Los comprobantes pendientes de la cuenta, según el recibo configurado
    /// (REC si no hay uno).
    /// </summary>
    public Task<List<ComprobantePendienteAplicacionDTO>> PendientesAsync(int cuenta, CrmCobrosReglasDTO reglas)
        => _cobros.ObtenerComprobantesPendientesAsync(
            string.IsNullOrWhiteSpace(reglas.ComprobanteRecibo) ? "REC" : reglas.ComprobanteRecibo.Trim(),
            cuenta, 0);

    /// <summary>
    /// Lo vencido y el total de la cuenta, al día de hoy. <c>Vencidos</c> son
    /// las facturas que fundan el vencido, para mostrarlas.
    /// </summary>
    public async Task<CrmSaldoCuentaDTO> SaldoAsync(int cuenta, CrmCobrosReglasDTO reglas)
    {
        // Balance as of today, from the same pending list that CobrarSaldoAsync uses.
        IReadOnlyList<ComprobantePendienteAplicacionDTO> pendientes = await PendientesAsync(cuenta, reglas);
        DateTime hoy = DateTime.Today;
        List<ComprobantePendienteAplicacionDTO> vencidos = pendientes
            .Where(p => p.Signo == "+" && p.Saldo > 0 && (p.FecVen ?? p.Fecha) < hoy)
            .OrderBy(p => p.FecVen ?? p.Fecha).ThenBy(p => p.Asient)
            .ToList();

        // Positive documents add their balance and negative ones subtract it; the overdue amount
        // is capped between 0 and that net total. Example: 300 overdue, 400 not yet due and a 500
        // credit give a total of 200 and an overdue amount of 200; with a 900 credit the total is
        // −200 and the overdue amount is 0.
        decimal total = pendientes.Sum(p => p.Signo == "+" ? p.Saldo : -p.Saldo);
        decimal vencido = Math.Max(0, Math.Min(vencidos.Sum(p => p.Saldo), total));

        return new CrmSaldoCuentaDTO
        {
            Vencido = vencido,
            Total   = total,
            Vencidos = vencidos.Select(p => new CrmSaldoComprobanteDTO
            {
                Comprobante = $"{p.Compro.Trim()} {p.NroCom.Trim()}",
                Fecha = p.Fecha, Vence = p.FecVen, Saldo = p.Saldo,
            }).ToList(),
        };
    }

    /// <summary>
    /// Shared by FacturarAsync and CobrarSaldoAsync: returns the formatted receipt number and
    /// entry, or only a reason, and never throws for business failures.
    /// </summary>
    private async Task<(string? recibo, int? asiento, string? problema)> GrabarReciboAsync(string alias, CrmCobrosReglasDTO reglas,
        short banco, CrmPagoAcreditado pago, int cuenta, List<AplicacionLineaDTO> aplicaciones, string obsolmedorn)
    {
        if (string.IsNullOrWhiteSpace(reglas.ComprobanteRecibo))
            return (null, null, "falta el recibo en Ajustes › Cobros.");

        // A receipt needs an open cash turn; 0 covers both a missing cash box and a box with no
        // open turn, told apart in the message.
        int turno = reglas.Caja is short caja ? await _cobros.ObtenerTurnoCajaAbiertaAsync(caja) : 0;
        if (turno == 0)
            return (null, null, reglas.Caja is null
                ? "falta la caja del recibo en Ajustes › Cobros."
                : $"la caja {reglas.Caja} no tiene un turno abierto (o el usuario no la puede usar).");

        // Despite its name, this local holds the receipt code, which is also used to format the
        // returned number.
        string factura = reglas.ComprobanteRecibo.Trim();
        // The key is built from alias and payment Id, so one payment gives the same key on every
        // call. The whole payment is recorded as a single bank transfer even when the applications
        // add up to less.
        var r = await _cobros.GrabarComprobanteCobroPagoAsync(new ComprobanteContableRequestDTO
        {
            CodigoComprobante = factura,
            TurnoCaja         = turno,
            IdempotencyKey    = "crm-cobro-" + alias + "-" + pago.Id,
            Fecha             = DateTime.Today,
            Cuenta            = cuenta,
            MontoTotal        = pago.Importe,
            Obsolmedorn       = obsolmedorn,
            Transferencias    = new List<TransferenciaLineaDTO>(1)
            {
                new()
                {
                    NumeroCuentaBanco = banco,
                    Fecha             = pago.Fecha.Date,
                    Monto             = pago.Importe,
                    Pesos             = pago.Importe,
                    Obsolmedorn       = Recortar(pago.Medio),
                }
            },
            Aplicaciones      = aplicaciones,
        });

        // A successful response without a positive entry number counts as a failure.
        return r.Success && r.NumeroAsiento > 0
            ? (MercadoLibreVentasErp.Numero(factura, r.NroComprobante), r.NumeroAsiento, null)
            : (null, null, "el ERP no aceptó el recibo (" + (r.Error?.Detail ?? "no dijo por qué") + ").");
    }

    /// <summary>
    /// Cobra el saldo de la cuenta: aplica el pago a los comprobantes
    /// pendientes, los más viejos primero, y graba el recibo con
    /// <see cref="GrabarReciboAsync"/>.
    /// </summary>
    /// <returns>Recibo formateado, o el motivo por el que no se grabó.</returns>
    public async Task<(string? recibo, int? asiento, string? problema)> CobrarSaldoAsync(string alias, int cuenta,
        CrmCobrosReglasDTO reglas, CrmPagoAcreditado pago)
    {
        // The bank and receipt checks run before pending documents are read, so a misconfiguration
        // costs no queries.
        if (pago.BancoDe(reglas) is not short banco)
            return (null, null, "falta la cuenta del banco " +
                (pago.Operacion is null ? "de Mercado Pago" : "de las transferencias") + " en Ajustes › Cobros.");
        if (string.IsNullOrWhiteSpace(reglas.ComprobanteRecibo))
            return (null, null, "falta el recibo en Ajustes › Cobros.");

        IReadOnlyList<ComprobantePendienteAplicacionDTO> pendientes = await PendientesAsync(cuenta, reglas);

        // Solo las positivas (facturas, ND): las que suman al saldo. Las
        // negativas son cobros p/cta. de recibos anteriores — el recibo que las
        // generó ya canceló ese saldo, y aplicarlas otra vez sobre-imputaría la
        // cuenta. Se cobran las más viejas primero, en porciones hasta agotar el
        // pago.
        var aplicaciones = new List<AplicacionLineaDTO>();
        // Example: a payment of 1000 against pending 600 (older) and 700 applies 600 and then 400;
        // when the payment exceeds all pending balances the leftover is not applied to anything.
        decimal quedan = pago.Importe;
        foreach (var p in pendientes
            .Where(p => p.Signo == "+" && p.Saldo > 0)
            .OrderBy(p => p.FecVen ?? p.Fecha).ThenBy(p => p.Asient))
        {
            if (quedan <= 0) break;
            decimal aplica = Math.Min(quedan, p.Saldo);
            aplicaciones.Add(new AplicacionLineaDTO { Asient = p.Asient, Aplica = aplica, Compro = p.Compro.Trim() });
            quedan -= aplica;
        }

        return await GrabarReciboAsync(alias, reglas, banco, pago, cuenta, aplicaciones,
            $"Pago de saldo por el CRM ({pago.Medio})");
    }

    /// <summary>
    /// Failure result: only the message is set, the other fields are null and the last flag is
    /// false.
    /// </summary>
    private static CrmFacturaGrabada Problema(string problema)
        => new(null, null, problema, null, null, null, false);

    /// <summary>
    /// Payment descriptions are cut to their first 50 characters before they go into transfer
    /// lines.
    /// </summary>
    private static string Recortar(string texto) => texto.Length <= 50 ? texto : texto[..50];
}
