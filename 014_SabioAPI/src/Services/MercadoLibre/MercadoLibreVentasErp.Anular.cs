/*
 * Issues a credit note against a sale's invoice and returns its number and entry, or a message
 * saying why it could not. AnularAsync first checks the configured note code and the invoice, and
 * reuses a live note already stored under the same marker. Otherwise it rebuilds the article lines
 * from the invoice detail, can trim them to given quantities, and can scale their prices to a
 * partial amount. It then picks letter and talonario from the user's point of sale, works out how
 * much of the invoice balance the note settles, and passes it all to
 * contables.GrabarComprobanteVentaAsync. Outcomes where the note may already exist come back as
 * separate messages, so they are not retried blindly.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.MercadoLibre;
using SabioDbContext;

namespace SabioAPI.Services.MercadoLibre;

public sealed partial class MercadoLibreVentasErp
{
    /// <summary>
    /// Every exit returns a MercadoLibreGrabado: on success the number, entry and Cae fill the
    /// first, second and fourth slots, and on failure only the third slot, the message, is set. A
    /// null or non-positive importe keeps the invoice prices. A non-null clave gives each partial
    /// note on the same sale its own marker and idempotency key.
    /// </summary>
    public async Task<MercadoLibreGrabado> AnularAsync(
        MercadoLibreVentaDTO venta,
        bool mueveStock,
        decimal? importe,
        string? porque,
        string? alias,
        MercadoLibreReglasDTO reglas,
        CancellationToken ct,
        string? clave = null,
        Dictionary<string, decimal>? cantidades = null)
    {
        if (string.IsNullOrWhiteSpace(reglas.ComprobanteNotaCredito))
            return new MercadoLibreGrabado(null, null,
                "No hay un comprobante de nota de crédito para Mercado Libre: elegilo en Ajustes, en Facturación.", null);

        // A null or non-positive FacturaAsiento both fail this test.
        if (venta.FacturaAsiento is not > 0)
            return new MercadoLibreGrabado(null, null, "La venta no tiene factura.", null);

        // The trimmed code is used for the lookups, the configuration and CodigoComprobante.
        var nota = reglas.ComprobanteNotaCredito.Trim();

        // With clave "X" the marker is Marca(venta.Id) plus ":X". A null clave gives the plain
        // marker used for a full cancellation.
        var marca = clave is null ? Marca(venta.Id) : $"{Marca(venta.Id)}:{clave}";

        await using var dal = dbFactory.CreateDbContext(alias);

        // Si ya se grabó una nota con esta marca, se devuelve esa.
        var previa = await dal.Movcontables.AsNoTracking()
            .Where(m => m.Compro == nota && m.Nrodes == marca && m.Fecanu == null)
            .Select(m => new { m.Asient, m.Nrocom })
            .FirstOrDefaultAsync(ct);
        // The lookup skips annulled notes (Fecanu set), so once the earlier note is annulled a new
        // one can be issued with the same marker.
        if (previa is not null)
            return new MercadoLibreGrabado(Numero(nota, previa.Nrocom), previa.Asient, null, null);

        var fac = await dal.Movcontables.AsNoTracking()
            .Where(m => m.Asient == venta.FacturaAsiento)
            .FirstOrDefaultAsync(ct);

        // Without a live invoice there is nothing to credit or apply against.
        if (fac is null || fac.Fecanu is not null)
            return new MercadoLibreGrabado(null, null, "La factura de la venta no está (o está anulada).", null);

        var config = await sistema.GetConfigComprobanteContableAsync(alias, nota);
        // A type whose number is typed in from paper cannot be numbered here, so the note is
        // refused.
        if (config.EsTipnumIngresado)
            return new MercadoLibreGrabado(null, null,
                $"{nota} lleva el número del papel: no se puede hacer sola. Elegí otra nota de crédito en Ajustes.",
                null);

        var comprobantes = await sistema.GetComprobantesAsync(alias);
        // If the note code is missing from the dictionary, libiva is null and only DiscriminaAsync
        // decides. DiscriminaAsync is queried only when libiva is not 3.
        var libiva = comprobantes.GetValueOrDefault(nota)?.Libiva;
        // Libiva 3 or a customer that itemizes tax takes the net unit price; otherwise the unit
        // price goes in with the line's VAT included.
        var discriminaPorDefecto = libiva == 3 || await DiscriminaAsync(dal, fac.Ctacte, ct);

        // Only parent rows (Eshijo not true) that have an article code are read, in Reglon order.
        var detalles = await (from d in dal.Detmovcontables.AsNoTracking()
                              where d.Asient == fac.Asient && d.Eshijo != true && d.Codart != null && d.Codart != ""
                              orderby d.Reglon
                              select d).ToListAsync(ct);
        // When tax is not itemized, Preuni 100 with Iva 21 becomes 121.0000.
        var lineas = detalles
            .Select(d => new GrabarVenComLineaDTO
            {
                Codart = d.Codart!,
                Cantid = d.Cantid,
                Preuni = discriminaPorDefecto ? d.Preuni ?? 0 : Math.Round((d.Preuni ?? 0) * (1 + (d.Iva ?? 0) / 100m), 4, MidpointRounding.AwayFromZero),
                Lispre = d.Lispre,
                Mueveme = mueveStock,
                Orden = d.Reglon
            })
            .ToList();

        // This is taken before trimming and prorating, so it stays the base for the note's share
        // of the invoice.
        var totalFactura = lineas.Sum(l => l.Cantid * l.Preuni);

        // Con `cantidades`, la nota cubre sólo esas cantidades de cada artículo.
        if (cantidades is not null)
        {
            var por = new Dictionary<string, decimal>(cantidades, StringComparer.OrdinalIgnoreCase);
            foreach (var l in lineas)
            {
                // With cantidades {"A": 3} and two A lines of 2 each, the first keeps 2 and the
                // second keeps 1. Codes missing from the dictionary get 0. Codes match
                // case-insensitively.
                var aplica = Math.Min(l.Cantid, por.GetValueOrDefault(l.Codart));
                por[l.Codart] = por.GetValueOrDefault(l.Codart) - aplica;
                l.Cantid = aplica;
            }
            // Lines left at zero are dropped, and Orden is renumbered 1..n without gaps.
            lineas = lineas.Where(l => l.Cantid > 0).Select((l, i) => { l.Orden = (short)(i + 1); return l; }).ToList();
        }

        // Con un importe parcial, los precios se prorratean contra el total de la factura.
        if (importe is > 0 && fac.Total != 0)
        {
            // The ratio is capped at 1. Example: importe 500 against a total of 1000 gives 0.5,
            // which halves every unit price.
            var proporcion = Math.Min(1m, importe.Value / Math.Abs(fac.Total));
            foreach (var l in lineas)
                l.Preuni = Math.Round(l.Preuni * proporcion, 4, MidpointRounding.AwayFromZero);
        }

        // This also catches a cantidades map that cleared every line.
        if (lineas.Count == 0)
            return new MercadoLibreGrabado(null, null, "La factura no tiene renglones de artículos.", null);

        // La parte del total de la factura que cubren las líneas de la nota.
        var proporcionNota = totalFactura != 0
            ? Math.Abs(fac.Total) * lineas.Sum(l => l.Cantid * l.Preuni) / totalFactura
            : Math.Abs(fac.Total);

        var letra = await ComprobanteLetraTalonarioHelper.ResolverLetraAsync(dal, nota, config.Tipo, fac.Ctacte);
        var talonarios = await ComprobanteLetraTalonarioHelper.ListarTalonariosAsync(dal, nota, letra, false);

        // El talonario se elige según el punto de venta y el depósito del usuario.
        var usuario = http.HttpContext?.User.Claims
            .FirstOrDefault(c => c.Type == "UserId")?.Value;
        // If the claim is missing or not an integer, userId stays 0. If no user row is found,
        // point of sale and deposit fall back to 0.
        int.TryParse(usuario, out var userId);

        var puntoDeVenta = await dal.Usuarios.AsNoTracking()
            .Where(u => u.Numero == userId)
            .Select(u => new { u.Ptovta, u.Deposi })
            .FirstOrDefaultAsync(ct);

        var talonario = await ComprobanteLetraTalonarioHelper.SugerirTalonarioAsync(
            dal, talonarios,
            puntoDeVenta?.Ptovta ?? 0, puntoDeVenta?.Deposi ?? 0,
            config.TalonarioPorDefecto, true);

        // A zero from SugerirTalonarioAsync means none fits. The message names the letter only
        // when one was resolved.
        if (talonario == 0)
            return new MercadoLibreGrabado(null, null,
                $"No hay un talonario para {nota}{(string.IsNullOrEmpty(letra) ? "" : $" letra {letra}")}. Configuralo en el comprobante.",
                null);

        // Lo que todavía se puede compensar de la factura.
        var saldo = await dal.V_Movcontables_Saldos.AsNoTracking()
            .Where(s => s.Asient == fac.Asient)
            .Select(s => s.Saldo ?? 0)
            .FirstOrDefaultAsync(ct);

        // The share from the lines is capped by the open balance and cut down to whole cents.
        // Example: a total of 1210 and lines worth 500 of 1000 give 605. With a balance of 400 the
        // note applies 400.00.
        var aplicaNota = Math.Floor(Math.Min(Math.Abs(saldo), proporcionNota) * 100) / 100;

        // Quién vende: el del pedido de la venta si lo hay; si no, el de Ajustes.
        var vendedor = venta.PedidoNumint is > 0
            ? (await dal.Movnocontables.AsNoTracking()
                .Where(m => m.Numint == venta.PedidoNumint)
                .Select(m => m.Vended)
                .FirstOrDefaultAsync(ct))
            : (reglas.Vendedor ?? 0);

        // The idempotency key is scoped by alias, sale and clave, like the marker. Nrodes = marca
        // is what the earlier lookup searches for, so a later call finds this note. Deposit comes
        // from the configured default, then the first detail row, then 1. An application is
        // attached only above one cent.
        var grabado = await contables.GrabarComprobanteVentaAsync(new GrabarVenComRequest
        {
            IdempotencyKey = $"mercadolibre-nota-{alias}-{venta.Id}{(clave is null ? "" : $"-{clave}")}",
            CodigoComprobante = nota,
            Cabecera = new GrabarVenComCabeceraDTO
            {
                Cuenta = fac.Ctacte,
                Fecha = DateTime.Today,
                Lispre = lineas[0].Lispre,
                Deposito = config.DepositoXDef > 0 ? (short)config.DepositoXDef : detalles[0].Deposi > 0
                    ? detalles[0].Deposi : (short)1,
                Vendedor = vendedor,
                Cencos = 1,
                Forpag = 2,
                Obsolmedorn = $"Venta de Mercado Libre {venta.Id} de {venta.Comprador}, " +
                              $"{porque ?? "cancelada"}: " +
                              (clave is null ? $"anula la factura {venta.Factura}." : $"sobre la factura {venta.Factura}."),
                Talonario = talonario,
                TalonarioLetra = talonarios.FirstOrDefault(t => t.Numero == talonario)?.Letra ?? letra,
                Nrodes = marca,
                // Una B va con el nombre del comprador.
                NombreConsumidorFinal = venta.Fiscal?.Letra == "B" ? venta.Fiscal.Nombre : null
            },
            Lineas = lineas,
            Aplicaciones = aplicaNota > 0.01m
                ? [new VenComAplicacionDTO { AsientoDestino = fac.Asient, Monto = aplicaNota }]
                : []
        });

        // A reported success without a positive entry number is not treated as saved.
        if (grabado.Success && grabado.NumeroAsiento > 0)
            return new MercadoLibreGrabado(Numero(nota, grabado.Nrocom), grabado.NumeroAsiento, null, grabado.Cae);

        // ARCA autorizó el CAE pero la nota no se grabó: reintentar la emitiría dos veces.
        if (grabado.CaeAutorizadoSinGrabar)
            return new MercadoLibreGrabado(null, null,
                "ARCA autorizó el CAE pero la nota de crédito no se pudo grabar. No la hagas a mano: avisá a soporte.", null);

        // No se sabe si la nota quedó grabada: un reintento podría duplicarla.
        if (grabado.ResultadoIncierto)
            return new MercadoLibreGrabado(null, null,
                "Se cortó la conexión al grabar la nota de crédito y no se sabe si quedó. Fijate en la consulta antes de repetir.", null);

        // The message uses the first available of: Error.Detail, the first validation error, the
        // first field error, then a generic fallback.
        return new MercadoLibreGrabado(null, null,
            $"El ERP no grabó la nota de crédito: {grabado.Error?.Detail ?? grabado.ErroresValidacion.FirstOrDefault() ?? grabado.ErroresCampos.FirstOrDefault()?.Mensaje ?? "no dijo por qué."}",
            null);
    }
}
