/*
 * Compares an invoice reading with a purchase order found in `db.Movnocontables` and stores the
 * result and explanatory messages in the reading's `ValidacionOc`. `ValidarConOcAsync` skips
 * credit and debit notes, then takes one of two paths. If the paper cites no order number, it only
 * looks for recent order activity. If it does, it loads rows whose `Nrocom` contains the number,
 * filters and ranks them through `CtxFactura`, and compares the best match. `CtxFactura` carries
 * the reading, the parsed number, the point of sale, the chosen order and the currency label
 * shared by those helpers. Order amounts are divided by the order rate and invoice amounts
 * multiplied by a factor, so both sides meet in the order's currency.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public sealed partial class CargaFacturaIAService : ServiceErrorBase, ICargaFacturaIAService
    {
        private sealed partial class CtxFactura
        {
            public CargaFacturaLecturaDTO lectura = null!;
            public List<string>? codigosOc;
            /// <summary>
            /// Eight-digit zero-padded order number; it is set before `EsCandidataValida` runs, so
            /// the filter never sees the empty default.
            /// </summary>
            public string nro8 = "";
            /// <summary>
            /// Null when the paper brings no point of sale, which makes `EsCandidataValida` accept
            /// any point of sale.
            /// </summary>
            public int? pv;
            public OcCandidata? oc;
            /// <summary>
            /// Label put before every formatted amount; it is overwritten with "$" or the order
            /// currency name before any amount is formatted.
            /// </summary>
            public string mon = "pesos";

            // Nrocom se buscó con Contains: vale solo la orden cuyo número (los 8 dígitos tras el punto de venta) es el del papel, y del mismo punto de venta si el papel lo trae.
            public bool EsCandidataValida(OcCandidata o) =>
                o.Nrocom.Length >= 12 && o.Nrocom.Substring(4, 8) == nro8 && (pv is null || int.TryParse(o.Nrocom[..4], out int p) && p == pv);

            // La orden del mismo proveedor que la factura va primero.
            public bool EsPreferida(OcCandidata o) => o.Ctacte == lectura.CuentaProveedor;

            /// <summary>
            /// Renders the amount with two decimals in the service's `Cultura`, prefixed by `mon`.
            /// </summary>
            public string FormatoImporte(decimal importe) => $"{mon} {importe.ToString("N2", Cultura)}";
        }

        /// <summary>
        /// Projection of just the order columns the comparison needs; `Nrocom` is never null here
        /// because the query drops rows without it.
        /// </summary>
        private sealed class OcCandidata
        {
            public int Numint { get; init; }
            public string Compro { get; init; } = "";
            public string Nrocom { get; init; } = "";
            public DateTime? Fecha { get; init; }
            public int Ctacte { get; init; }
            /// <summary>
            /// Values above 1 are treated as a foreign currency; null or 1 means pesos.
            /// </summary>
            public short? Moneda { get; init; }
            /// <summary>
            /// Rate that order amounts are divided by; null or non-positive becomes 1.
            /// </summary>
            public decimal? Tasa { get; init; }
            /// <summary>
            /// `Neto1` and `Neto2` are added together to form the order net.
            /// </summary>
            public decimal? Neto1 { get; init; }
            public decimal? Neto2 { get; init; }
            public decimal? Iva1 { get; init; }
            public decimal? Iva2 { get; init; }
            public decimal? Total { get; init; }
        }

        #region ORDENES DE COMPRA

        /// <summary>
        /// Confronta neto y total de la factura con la orden de compra del ERP, pasando
        /// los importes de la factura a la moneda de la orden cuando hace falta. No se
        /// confirma ninguna orden de compra.
        /// </summary>
        public async Task ValidarConOcAsync(
            CargaFacturaLecturaDTO lectura,
            SabioDbContext.SabioDbContext db,
            CancellationToken ct)
        {
            // Context is created per call, so no state is shared between invoices.
            CtxFactura ctx = new() { lectura = lectura };

            // Las notas no se confrontan con la orden de compra.
            if (ctx.lectura.CodigoComprobante is "NCP" or "NDP")
            {
                return;
            }

            (int? pv, int numero)? numeroOc = NumeroDeOc(ctx.lectura.OrdenCompra);

            // Sin número y el proveedor todavía es desconocido, no hay nada contra qué
            // buscar.
            if (numeroOc is null && ctx.lectura.CuentaProveedor <= 0)
            {
                return;
            }

            // Order codes are loaded only after the early exits, so notes and unknown suppliers
            // cost no query.
            ctx.codigosOc = await CargaFacturaIAComprobantesIgnorados(db, ctx.lectura.CodigoComprobante, ct);

            if (numeroOc is null)
            {
                // El papel no trae número: se mira si el proveedor o la empresa trabajan
                // con órdenes de compra.
                DateTime desde = DateTime.Today.AddMonths(-12);
                // Any non-cancelled order movement for this supplier in the last twelve months
                // counts as working with orders.
                bool hayAviso = await db.Movnocontables.AsNoTracking()
                    .AnyAsync(m => m.Ctacte == ctx.lectura.CuentaProveedor
                                   && ctx.codigosOc.Contains(m.Compro)
                                   && m.Fecanu == null
                                   && m.Fecha >= desde, ct);
                if (!hayAviso)
                {
                    DateTime desde90 = DateTime.Today.AddDays(-90);
                    // Company-wide fallback: `Take(50)` stops counting at 50, and 50 or more
                    // orders in the last 90 days counts as the company using orders.
                    int respaldos = await db.Movnocontables.AsNoTracking()
                        .Where(m => ctx.codigosOc.Contains(m.Compro) && m.Fecanu == null
                                    && m.Fecha >= desde90)
                        .Select(m => m.Numint)
                        .Take(50)
                        .CountAsync(ct);
                    hayAviso = respaldos >= 50;
                }

                if (hayAviso)
                {
                    // "pendiente" marks that the comparison could not be made, not that it failed.
                    ctx.lectura.ValidacionOc = new CargaFacturaValidacionOcDTO
                    {
                        Estado = "pendiente",
                        Detalle =
                            [
                                "El papel no cita orden de compra y la empresa trabaja con órdenes de compra: no hay contra qué compararla."
                            ],
                    };
                    AgregarAvisoCancelacion(ctx.lectura);
                }

                // Without a number the method always ends here; if no activity was found,
                // `ValidacionOc` is left as it came.
                return;
            }

            var (pv, numero) = numeroOc.Value;
            ctx.pv = pv;
            // For example, number 1234 becomes "00001234", which the database query and
            // `EsCandidataValida` both use.
            ctx.nro8 = numero.ToString("00000000");

            // `Contains` is a substring match and can return other numbers; the exact check
            // happens afterwards in memory.
            IQueryable<SabioDbContext.MovnocontablesModel> consultaOc = db.Movnocontables
                .AsNoTracking()
                .Where(m => ctx.codigosOc.Contains(m.Compro)
                            && m.Fecanu == null
                            && m.Nrocom != null
                            && m.Nrocom.Contains(ctx.nro8));

            // The read is capped at `MaxPiezasPorLote` rows.
            var candidatas = await consultaOc
                .Select(m => new OcCandidata
                {
                    Numint = m.Numint,
                    Compro = m.Compro,
                    Nrocom = m.Nrocom!,
                    Fecha = m.Fecha,
                    Ctacte = m.Ctacte,
                    Moneda = m.Moneda,
                    Tasa = m.Tasa,
                    Neto1 = m.Neto1,
                    Neto2 = m.Neto2,
                    Iva1 = m.Iva1,
                    Iva2 = m.Iva2,
                    Total = m.Total,
                })
                .Take(MaxPiezasPorLote)
                .ToListAsync(ct);

            // Example with pv 3 and number 1234: "000300001234" passes and "000100001234" is
            // dropped. The supplier's own orders sort first, then newer dates, with null dates
            // last.
            List<OcCandidata> coincidentes = candidatas
                .Where(ctx.EsCandidataValida)
                .OrderByDescending(ctx.EsPreferida)
                .ThenByDescending(f => f.Fecha)
                .ToList();

            // The result is attached before any outcome, so even the not-found case reports the
            // number cited on the paper.
            CargaFacturaValidacionOcDTO validacion = new()
            {
                OcPapel = ctx.lectura.OrdenCompra,
            };
            ctx.lectura.ValidacionOc = validacion;
            AgregarAvisoCancelacion(ctx.lectura);

            if (coincidentes.Count == 0)
            {
                validacion.Detalle.Add($"No encontré la orden de compra {ctx.lectura.OrdenCompra} en el sistema.");
                return;
            }

            // The first element is the supplier's newest match, or the newest match overall if the
            // supplier has none.
            ctx.oc = coincidentes[0];
            validacion.Numint = ctx.oc.Numint;
            // Shows the order as point of sale and number, e.g. "0003-00001234";
            // `EsCandidataValida` guaranteed at least 12 characters.
            validacion.Oc = $"{ctx.oc.Nrocom[..4]}-{ctx.oc.Nrocom.Substring(4, 8)}";
            validacion.FechaOc = ctx.oc.Fecha;

            // An unknown supplier cannot be matched against the order's account, so only the order
            // identity is reported.
            if (ctx.lectura.CuentaProveedor <= 0)
            {
                validacion.Detalle.Add(
                    $"La orden de compra {ctx.lectura.OrdenCompra} es de otro proveedor o el proveedor todavía no está dado de alta: no la comparo.");
                return;
            }

            if (ctx.oc.Ctacte != ctx.lectura.CuentaProveedor)
            {
                // The name is looked up only to explain the mismatch; a missing account yields an
                // empty name.
                string? proveedorOc = await db.Cuentas.AsNoTracking()
                    .Where(c => c.Numint == ctx.oc.Ctacte)
                    .Select(c => c.Nombre)
                    .FirstOrDefaultAsync(ct);
                validacion.Detalle.Add(
                    $"La orden de compra {ctx.lectura.OrdenCompra} es de otro proveedor ({(proveedorOc ?? string.Empty).Trim()}): no la comparo.");
                return;
            }

            // Se confronta con lo de la OC tal como se cargó, que puede estar en dólares.
            decimal tc = ctx.oc.Tasa is > 0 ? ctx.oc.Tasa.Value : 1m;
            // The rate `tc` was already defaulted to 1 above, so a foreign order without a rate is
            // caught by the `tc <= 1` check below.
            bool oc_enExtranjera = ctx.oc.Moneda is > 1;

            // Falls back to "moneda N" when the currency number has no row in `Monedas`.
            string monedaOc = oc_enExtranjera
                ? (await db.Monedas.AsNoTracking()
                      .Where(m => m.Numero == ctx.oc.Moneda)
                      .Select(m => m.Nombre)
                      .FirstOrDefaultAsync(ct) ?? $"moneda {ctx.oc.Moneda}").Trim()
                : "pesos";

            validacion.MonedaOc = oc_enExtranjera
                ? $"{monedaOc} a {tc.ToString("0.####", Cultura)}"
                : "pesos";

            // Net comes from the per-rate breakdown; for example, 100000 plus 50000 gives 150000.
            decimal netoFac = lectura.NetoPorAlicuota.Sum(a => a.Neto);
            if (netoFac <= 0m)
            {
                // Sin detalle por alícuota se usa el neto del papel.
                netoFac = lectura.Neto;
            }

            // Perceptions are taken out of the invoice total before comparing it with the order
            // total.
            decimal percepcion = lectura.PercepcionIva + lectura.PercepcionIibb;
            decimal totalFac = lectura.Total - percepcion;

            // Factor applied to invoice amounts to bring them into the comparison currency.
            decimal convertir;
            // When set, this replaces the converted total, so the paper's own dollar figure wins
            // over recomputation.
            decimal? totalFacturaUsd = null;
            if (oc_enExtranjera)
            {
                // A rate of 1 or less, including the defaulted 1, means there is no usable
                // conversion.
                if (tc <= 1m)
                {
                    validacion.Detalle.Add($"La orden de compra está en {monedaOc} pero no tiene tasa: no la puedo pasar a esa moneda.");
                    return;
                }

                validacion.MonedaComparacion = monedaOc;

                // Si el papel ya viene expresado en la misma moneda de la OC, se compara
                // con el importe en esa moneda.
                if (lectura.EsExtranjera && lectura.MonedaErp == ctx.oc.Moneda)
                {
                    // Same currency on both sides, so invoice amounts are used as read.
                    convertir = 1m;
                    validacion.MonedaFactura = monedaOc;
                }
                else
                {
                    // A foreign invoice in a different foreign currency has no common ground with
                    // the order.
                    if (lectura.EsExtranjera)
                    {
                        // Dos monedas extranjeras distintas no se comparan.
                        validacion.MonedaFactura = lectura.Moneda!;
                        validacion.Detalle.Add(
                            $"La factura está en {lectura.Moneda} y la orden de compra en {monedaOc}: no las comparo.");
                        return;
                    }

                    // En pesos manda el papel: su tipo de cambio o, si no lo trae, el que
                    // resulta de su equivalente en dólares.
                    decimal tcPapel = lectura.TipoCambioPapel > 1m
                        ? lectura.TipoCambioPapel
                        : lectura.EquivalenteUsd > 0m && lectura.Total > 0m
                            ? decimal.Round(lectura.Total / lectura.EquivalenteUsd, 4)
                            : 0m;

                    // Example: Total 121000 and EquivalenteUsd 121 give a paper rate of 1000.0000;
                    // with neither source available the rate is 0 and the comparison stops.
                    if (tcPapel <= 1m)
                    {
                        validacion.MonedaFactura = "pesos";
                        validacion.Detalle.Add(
                            $"La factura está en pesos y no trae tipo de cambio ni equivalencia; la orden de compra está en {monedaOc}: falta la cotización para compararlas.");
                        return;
                    }

                    // With a paper rate of 1000, the factor is 0.001, so a net of 150000 becomes
                    // 150.00.
                    convertir = 1m / tcPapel;
                    validacion.MonedaFactura = $"pesos, convertida a {tcPapel.ToString("0.####", Cultura)} según el papel";

                    // Example: equivalent 121, perceptions 3000 and factor 0.001 give 121 − 3.00 =
                    // 118 as the dollar total.
                    if (lectura.EquivalenteUsd > 0m)
                    {
                        // El total en dólares sale del equivalente del papel, sin percepciones.
                        totalFacturaUsd = lectura.EquivalenteUsd - decimal.Round(percepcion * convertir, 2);
                    }
                }
            }
            else
            {
                validacion.MonedaComparacion = "$";
                // Forcing `tc` to 1 keeps order amounts in pesos even when the order row carries a
                // rate.
                tc = 1m;
                if (lectura.EsExtranjera)
                {
                    // The check is inclusive, so a quote of exactly 1 also counts as missing.
                    if (lectura.Cotizacion <= 1m)
                    {
                        validacion.MonedaFactura = lectura.Moneda!;
                        validacion.Detalle.Add(
                            $"La factura está en {lectura.Moneda} sin cotización y la orden de compra en pesos: falta la cotización para compararlas.");
                        return;
                    }

                    // Foreign invoice amounts are multiplied up to pesos; for example, 100 at 950
                    // gives 95000.
                    convertir = lectura.Cotizacion;
                    validacion.MonedaFactura =
                        $"{lectura.Moneda}, convertida a {lectura.Cotizacion.ToString("0.####", Cultura)}";
                }
                else
                {
                    convertir = 1m;
                    validacion.MonedaFactura = "pesos";
                }
            }

            // Se tolera un peso, o cinco centavos en moneda extranjera, de diferencia.
            decimal tolerancia = oc_enExtranjera ? 0.05m : 1.00m;

            // From here on, amounts are labelled with the comparison currency.
            ctx.mon = oc_enExtranjera ? monedaOc : "$";
            // Example: Neto1 100000, Neto2 20000 and tc 1000 give 120.00.
            validacion.NetoOc = decimal.Round(((ctx.oc.Neto1 ?? 0m) + (ctx.oc.Neto2 ?? 0m)) / tc, 2);
            validacion.TotalOc = decimal.Round((ctx.oc.Total ?? 0m) / tc, 2);

            validacion.NetoFactura = decimal.Round(netoFac * convertir, 2);
            validacion.TotalFactura = totalFacturaUsd ?? decimal.Round(totalFac * convertir, 2);

            // Differences equal to the tolerance still count as matching.
            bool coincideNeto = Math.Abs(validacion.NetoFactura - validacion.NetoOc) <= tolerancia;
            bool coincideTotal = Math.Abs(validacion.TotalFactura - validacion.TotalOc) <= tolerancia;

            validacion.Detalle.Add(coincideNeto
                ? $"Neto: coincide ({ctx.FormatoImporte(validacion.NetoFactura)})."
                : $"Neto: {ctx.FormatoImporte(validacion.NetoFactura)} en la factura contra {ctx.FormatoImporte(validacion.NetoOc)} en la orden de compra " +
                  $"(diferencia {ctx.FormatoImporte(Math.Abs(validacion.NetoFactura - validacion.NetoOc))}).");

            // When net matches but total does not, the message attributes the gap to VAT.
            validacion.Detalle.Add(coincideTotal
                ? $"Total{(percepcion > 0m ? " sin percepciones" : "")}: coincide ({ctx.FormatoImporte(validacion.TotalFactura)})."
                : $"Total{(percepcion > 0m ? " sin percepciones" : "")}: {ctx.FormatoImporte(validacion.TotalFactura)} en la factura contra {ctx.FormatoImporte(validacion.TotalOc)} en la orden de compra " +
                  $"(diferencia {ctx.FormatoImporte(Math.Abs(validacion.TotalFactura - validacion.TotalOc))})" +
                  (coincideNeto ? ": como el neto coincide, la diferencia está en el IVA." : "."));

            // A partial-delivery hint is given only when the invoice net is below the order net by
            // more than the tolerance.
            if (!coincideNeto && validacion.NetoFactura < validacion.NetoOc - tolerancia)
            {
                validacion.Detalle.Add("La factura es por menos que la orden de compra: puede ser una entrega parcial.");
            }

            // The state is set only when both comparisons ran; early returns leave `Estado`
            // unassigned here.
            validacion.Estado = coincideNeto && coincideTotal ? "coincide" : "difiere";
        }

        #endregion ORDENES DE COMPRA
    }
}
