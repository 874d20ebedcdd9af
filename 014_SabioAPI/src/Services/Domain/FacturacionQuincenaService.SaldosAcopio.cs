/*
 * Works out what is still owed on acopio invoices (FCP) and on purchase orders, and spreads
 * delivery-note lines over those balances for billing. MarcarAcopioAsync loads per-obra row
 * balances through SaldosAcopioAsync and hangs the FCPs that still have balance on each acopio
 * group, oldest first. SaldosPorArticuloAsync gives a balance per article, taken from one FCP or
 * from the purchase orders via SaldoOrdenCompraAsync. ElegirFcp picks the FCP, and Evaluar then
 * blocks lines or uses up that FCP's row balances in order, recording pieces and a state on each
 * line.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia;
using QuataTia.DTOs.FacturacionQuincena;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public partial class FacturacionQuincenaService : ServiceErrorBase, IFacturacionQuincenaService
    {
        /// <summary>Marca, a cada grupo de acopio con una obra, las facturas de acopio (FCP) que le quedan disponibles.</summary>
        private static async Task<Dictionary<int, List<SaldoAcopio>>> MarcarAcopioAsync(SabioDbContext.SabioDbContext db, List<FacturacionQuincenaGrupoDTO> grupos, string occ)
        {
            // Only acopio groups with an obra above 0 are queried, and Distinct keeps each obra to
            // one lookup; the loop below applies the same filter, so other groups are left as they
            // were.
            var obraIds = grupos.Where(g => g.EsAcopio && g.Obra > 0).Select(g => g.Obra).Distinct().ToList();
            var saldos = await SaldosAcopioAsync(db, obraIds, occ);
            foreach (var g in grupos.Where(g => g.EsAcopio && g.Obra > 0))
            {
                // An obra with no rows yields null here, which FcpConSaldo treats as empty, so the
                // group is skipped and its acopio fields stay untouched.
                var fcps = FcpConSaldo(saldos.GetValueOrDefault(g.Obra));
                if (fcps.Count == 0)
                    continue;
                g.Acopios = fcps.Select(f => new FacturacionQuincenaAcopioDTO { Asiento = f.Asiento, Nrocom = f.Texto, Saldo = f.Saldo, Fecha = f.Fecha }).ToList();
                // Lo que sugiere el servicio: la FCP con saldo más vieja.
                g.FacturaAcopio = fcps[0].Texto;
                g.SaldoAcopio = fcps[0].Saldo;
            }
            // The returned map still holds every row, including those with zero balance that
            // FcpConSaldo left out of the groups.
            return saldos;
        }

        /// <summary>
        /// Saldo de cada renglón de las facturas de acopio, por obra.
        /// </summary>
        private static async Task<Dictionary<int, List<SaldoAcopio>>> SaldosAcopioAsync(SabioDbContext.SabioDbContext db, List<int> obraIds, string occ)
        {
            var resultado = new Dictionary<int, List<SaldoAcopio>>();
            if (obraIds.Count == 0)
                return resultado;

            // Comprobantes de acopio de cada obra.
            var occDets = await EnLotesAsync(obraIds, ids => (from r in db.Movnocontables.AsNoTracking()
                    join o in db.Movobras.AsNoTracking() on r.Numint equals o.Nummov
                    where r.Compro == occ && ids.Contains(o.Numobr)
                    select new { r.Numint, Numobr = o.Numobr }).ToListAsync());
            // Each query step returns the empty map as soon as one stage finds nothing, so no
            // later query runs with an empty id list.
            if (occDets.Count == 0)
                return resultado;

            // Los links remito → factura (DETCONXNOCONXART, ORICON = 1) traen el renglón del acopio.
            var nums = occDets.Select(x => x.Numint).Distinct().ToList();
            // Order detail rows are matched by Numero against the order's Numint, and Numero is
            // projected as Numint so each link can be traced back to its obra through
            // occPorAsiento.
            var links = await EnLotesAsync(nums, ids => (from d in db.Detmovnoconart.AsNoTracking()
                    join r in db.Detconxnoconxart.AsNoTracking() on d.Numint equals r.Numint
                    where r.Oricon == 1 && ids.Contains(d.Numero)
                    select new { Numint = d.Numero, r.Asient, r.Reglon }).ToListAsync());
            if (links.Count == 0)
                return resultado;

            // Asient plus Reglon identify one FCP row; these keys are joined as "Asient:Reglon"
            // strings in the dictionaries below.
            var asients = links.Select(x => x.Asient).Distinct().ToList();
            var fac = await EnLotesAsync(asients, ids => (from r in db.Detmovcontables.AsNoTracking()
                    join m in db.Movcontables.AsNoTracking() on r.Asient equals m.Asient
                    where ids.Contains(r.Asient)
                    select new { r.Asient, r.Reglon, r.Cantid, r.Codart, m.Compro, m.Nrocom, m.Fecha }).ToListAsync());
            // Deliveries are the Oricon 0 links to the same FCP rows, with a null quantity counted
            // as 0; they are summed per row just below.
            var yaEntregado = await EnLotesAsync(asients, ids => (from r in db.Detconxnoconxart.AsNoTracking()
                    join d in db.Detmovnoconart.AsNoTracking() on r.Numint equals d.Numint
                    where r.Oricon == 0 && ids.Contains(r.Asient)
                    select new { r.Asient, r.Reglon, Cantid = d.Cantid ?? 0 }).ToListAsync());

            // Entregado de cada renglón de la factura de acopio.
            var entregado = yaEntregado
                .GroupBy(x => x.Asient + ":" + x.Reglon)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.Cantid));
            // If one order joins to several obras, First keeps only one of them.
            var occPorAsiento = occDets.GroupBy(x => x.Numint).ToDictionary(g => g.Key, g => g.First().Numobr);
            var facPorRenglón = fac.ToDictionary(x => x.Asient + ":" + x.Reglon);
            // Keyed by obra plus row, so a row linked from several order lines of one obra is
            // added once, while an obra reaching the same row separately gets its own copy with
            // the full balance.
            var cargado = new HashSet<string>();
            foreach (var link in links)
            {
                if (!occPorAsiento.TryGetValue(link.Numint, out var nroObr))
                    continue;
                var asiento = link.Asient + ":" + link.Reglon;
                if (!facPorRenglón.TryGetValue(asiento, out var renglón) || !cargado.Add(nroObr + ":" + asiento))
                    continue;
                // Example: a row of 100 with 30 delivered gives a balance of 70; with 120
                // delivered, Math.Max brings it to 0 rather than -20.
                decimal cant = entregado.TryGetValue(asiento, out var c) ? c : 0;
                if (!resultado.TryGetValue(nroObr, out var lista))
                    resultado[nroObr] = lista = new List<SaldoAcopio>();
                lista.Add(new SaldoAcopio
                {
                    Asient = renglón.Asient,
                    Reglon = renglón.Reglon,
                    Codart = (renglón.Codart ?? "").Trim(),
                    Saldo = Math.Max(0, renglón.Cantid - cant),
                    Texto = (renglón.Compro + " " + NroMostrar(renglón.Nrocom)).Trim(),
                    Fecha = renglón.Fecha,
                });
            }
            return resultado;
        }

        /// <summary>Saldo por artículo para el picker: de toda la FCP o de toda la orden de compra.</summary>
        private static async Task<(string texto, List<FacturacionQuincenaSaldoArticuloDTO> articulos)> SaldosPorArticuloAsync(
            SabioDbContext.SabioDbContext db, List<Linea> lineas, bool esAcopio, Fcp fcp, string occ)
        {
            // Article codes are trimmed, compared without case, blanks dropped and sorted; each
            // takes the first non-blank description found among its lines.
            var arts = lineas
                .GroupBy(l => (l.CodArt ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Key.Length > 0)
                .Select(g => (Cod: g.Key, Descri: g.Select(x => x.Descripcion).FirstOrDefault(d => !string.IsNullOrWhiteSpace(d)) ?? ""))
                .OrderBy(a => a.Cod, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // With no usable article codes the picker gets an empty title and list, and no balance
            // is queried.
            if (arts.Count == 0)
                return ("", new List<FacturacionQuincenaSaldoArticuloDTO>());

            Dictionary<string, decimal> porArt;
            string texto;
            if (esAcopio)
            {
                // Only the chosen FCP's rows count here; with no FCP the map is empty, so every
                // article shows 0.
                porArt = (fcp?.Renglones ?? new List<SaldoAcopio>())
                    .GroupBy(r => (r.Codart ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Sum(r => r.Saldo), StringComparer.OrdinalIgnoreCase);
                texto = fcp == null ? "Sin factura de acopio" : "Factura de acopio " + fcp.Texto;
            }
            else
            {
                // Obra and cuenta are taken from the first line alone.
                porArt = await SaldoOrdenCompraAsync(db, lineas[0].Obra, lineas[0].Cuenta, occ);
                texto = lineas[0].Obra > 0 ? "Orden de compra" : "Orden de compra, sin obra";
            }

            // An article with no entry in the map shows a balance of 0.
            var articulos = arts.Select(a => new FacturacionQuincenaSaldoArticuloDTO
            {
                CodArt = a.Cod,
                Descripcion = a.Descri,
                Saldo = porArt.TryGetValue(a.Cod, out var s) ? s : 0,
            }).ToList();
            return (texto, articulos);
        }

        /// <summary>
        /// Saldo por artículo de las órdenes de compra (occ) de la cuenta en la obra (sin obra: las órdenes
        /// que no tienen ninguna): lo pedido menos lo que ya entregaron los remitos, cuyo CTRCOM apunta al renglón.
        /// </summary>
        private static async Task<Dictionary<string, decimal>> SaldoOrdenCompraAsync(SabioDbContext.SabioDbContext db, int obra, int cuenta, string occ)
        {
            // Only orders of the given type and account with no Fecanu value are counted.
            var ordenes = db.Movnocontables.AsNoTracking().Where(m => m.Compro == occ && m.Ctacte == cuenta && m.Fecanu == null);
            // With an obra, orders linked to it; without one, only orders that have no Movobras
            // link at all.
            ordenes = obra > 0
                ? ordenes.Where(m => db.Movobras.Any(o => o.Nummov == m.Numint && o.Numobr == obra))
                : ordenes.Where(m => !db.Movobras.Any(o => o.Nummov == m.Numint));
            // Each order row's own Numint is the key that delivery rows point at through Ctrcom.
            var renglones = await (from d in db.Detmovnoconart.AsNoTracking()
                                   join m in ordenes on d.Numero equals m.Numint
                                   select new { d.Numint, d.Codart, Cantid = d.Cantid ?? 0 }).ToListAsync();
            // Deliveries are rows whose Ctrcom names an order row; a row whose Ctrcom equals its
            // own Numint is excluded, so an order row never counts against itself.
            var entregado = (await EnLotesAsync(renglones.Select(r => r.Numint).ToList(), ids => db.Detmovnoconart.AsNoTracking()
                    .Where(d => ids.Contains(d.Ctrcom) && d.Ctrcom != d.Numint)
                    .Select(d => new { d.Ctrcom, Cantid = d.Cantid ?? 0 }).ToListAsync()))
                .GroupBy(d => d.Ctrcom).ToDictionary(g => g.Key, g => g.Sum(x => x.Cantid));
            // An over-delivered line counts as 0, so it never takes balance from another line of the same article.
            return renglones
                .GroupBy(r => (r.Codart ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Sum(r => Math.Max(0, r.Cantid - entregado.GetValueOrDefault(r.Numint))), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>FCPs que todavía tienen artículos para entregar, más vieja primero.</summary>
        private static List<Fcp> FcpConSaldo(List<SaldoAcopio> renglones)
        {
            // Rows are grouped per Asient, with text and date taken from the first row; the 0.0001
            // tolerance drops invoices whose balance is effectively zero, and the rest are ordered
            // by date, then by Asient.
            return (renglones ?? new List<SaldoAcopio>())
                .GroupBy(r => r.Asient).Select(g => new Fcp
                {
                    Asiento = g.Key,
                    Texto = g.First().Texto,
                    Fecha = g.First().Fecha,
                    Saldo = g.Sum(r => r.Saldo),
                    Renglones = g.ToList(),
                })
                .Where(f => f.Saldo > 0.0001M)
                .OrderBy(f => f.Fecha).ThenBy(f => f.Asiento)
                .ToList();
        }

        /// <summary>Con la FCP elegida si hay una y tiene saldo; si no, la más vieja. En modo estricto, la FCP o nada.</summary>
        private static Fcp ElegirFcp(List<SaldoAcopio> renglones, int asientoElegido, bool estricto)
        {
            var fcps = FcpConSaldo(renglones);
            // A chosen asiento is honoured only while it still has balance; if it has none, strict
            // mode returns null, otherwise the oldest FCP is used, which is also null when no FCP
            // has balance.
            if (asientoElegido > 0)
            {
                var f = fcps.FirstOrDefault(x => x.Asiento == asientoElegido);
                if (f != null || estricto)
                    return f;
            }
            return fcps.FirstOrDefault();
        }

        /// <summary>Evalúa cada renglón: lo que entra en la factura, o por qué queda.</summary>
        private static void Evaluar(List<Linea> lineas, bool esAcopio, Fcp fcp)
        {
            // Hueco objects carry their own Saldo, so consuming balance below leaves the FCP's
            // SaldoAcopio rows unchanged; outside acopio or without an FCP there is nothing to
            // consume.
            var huecos = esAcopio && fcp != null
                ? fcp.Renglones.Select(r => new Hueco { Asient = r.Asient, Reglon = r.Reglon, Codart = Art(r.Codart), Saldo = r.Saldo }).ToList()
                : new List<Hueco>();
            // Codes are compared exactly, after both sides go through Art.
            var artsFCP = new HashSet<string>(huecos.Select(h => h.Codart), StringComparer.Ordinal);

            // Remitos run oldest first, then by NroRemito and key, so earlier remitos take FCP
            // balance before later ones.
            foreach (var remito in lineas.GroupBy(l => l.Remito).OrderBy(g => g.Min(l => l.Fecha)).ThenBy(g => g.First().NroRemito).ThenBy(g => g.Key))
            {
                foreach (var l in remito)
                {
                    // Already applied lines are marked and kept out of both passes.
                    if (l.Aplicado) { l.Estado = "aplicado"; l.Aplicable = 0; continue; }
                    // Lo que no se puede facturar queda bloqueado, con el motivo.
                    string bloqueo = null, corto = null;
                    // Only the first failing check sets the reason: no price list, then a price
                    // that rounds to 0 at two decimals (0.004 becomes 0), then an article missing
                    // from the FCP.
                    if (l.Lispre <= 0) { bloqueo = "No hay lista de precios para este remito."; corto = "sin lista de precios"; }
                    else if (decimal.Round(l.Precio, 2) <= 0) { bloqueo = $"El artículo {l.CodArt.Trim()} tiene precio 0 en la lista {l.Lispre}."; corto = "precio 0"; }
                    else if (esAcopio && fcp != null && !artsFCP.Contains(Art(l.CodArt))) { bloqueo = $"El artículo {l.CodArt.Trim()} no está en {fcp.Texto}."; corto = "artículo fuera de la FCP"; }
                    if (bloqueo != null) { l.Estado = "bloqueado"; l.Aplicable = 0; l.Motivo = bloqueo; l.MotivoCorto = corto ?? ""; }
                }
                // Within a remito, lines that can still be billed are taken by article, then by
                // Det, which fixes which line gets balance first.
                foreach (var l in remito.Where(l => !l.Aplicado && l.Estado != "bloqueado").OrderBy(l => l.CodArt).ThenBy(l => l.Det))
                {
                    // Outside acopio no balance is checked and the whole quantity is billed.
                    if (!esAcopio) { l.Estado = "factura"; l.Aplicable = l.Cantidad; continue; }
                    if (fcp == null)
                    {
                        l.Estado = "espera-fcp"; l.Aplicable = 0;
                        l.Motivo = "La obra no tiene una FCP con saldo.";
                        continue;
                    }
                    // Greedy fill over the FCP rows of the same article: with 30 to place and rows
                    // of 10 and 25, pieces of 10 and 20 are recorded and the second row keeps 5.
                    decimal rest = l.Cantidad;
                    foreach (var h in huecos.Where(h => h.Codart == Art(l.CodArt) && h.Saldo > 0.0001M))
                    {
                        if (rest <= 0.0001M)
                            break;
                        decimal c = Math.Min(rest, h.Saldo);
                        h.Saldo -= c;
                        rest -= c;
                        l.Piezas.Add(new Pieza { Asient = h.Asient, Reglon = h.Reglon, Cantidad = c });
                    }
                    // Aplicable is what was placed, because any leftover in rest is subtracted
                    // from the quantity.
                    l.Aplicable = l.Cantidad - Math.Max(rest, 0);
                    // The state follows what is left: nothing left is "aplica", some placed is
                    // "parcial", none placed is "sin-saldo", using the same 0.0001 tolerance.
                    if (rest <= 0.0001M) l.Estado = "aplica";
                    else if (l.Aplicable > 0.0001M)
                    {
                        l.Estado = "parcial";
                        // Quantities are formatted with Cultura, showing at most three decimals.
                        l.Motivo = $"La FCP solo tiene saldo para {l.Aplicable.ToString("#,##0.###", Cultura)} de {l.Cantidad.ToString("#,##0.###", Cultura)}. El resto queda pendiente.";
                    }
                    else { l.Estado = "sin-saldo"; l.Motivo = "La FCP no tiene más saldo de " + l.CodArt.Trim() + ". Queda pendiente."; }
                }
            }
        }
    }
}
