/*
 * Decides, for a group of lines, which invoices to emit: an ordinary invoice (FAC) or a credit
 * invoice (FCE). ConsultarFceAsync runs one CUIT lookup for all groups and stores the results in
 * the shared OpcionesFactura as CuitPorCuenta and PorCuit. ArmarEmisionesAsync later reads those
 * dictionaries for one group. It splits the lines by sales point and by the voucher's line limit,
 * and it compares each tax-inclusive total with the threshold that ARCA returned. Each Emision
 * carries either lines to record (ParaGrabar, Puede) or only lines to show along with a notice.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Afip;
using QuataTia.DTOs.FacturacionQuincena;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SabioAPI.Services.Domain
{
    public partial class FacturacionQuincenaService : ServiceErrorBase, IFacturacionQuincenaService
    {
        /* Sólo una consulta de CUIT para todos los grupos. */
        private async Task ConsultarFceAsync(
            SabioDbContext.SabioDbContext db, FacturacionQuincenaFacturarDTO pedido,
            List<FacturacionQuincenaFacturarGrupoDTO> grupos, OpcionesFactura o)
        {
            // When ComproFce is empty, no query runs, and CuitPorCuenta and PorCuit keep whatever
            // they already held.
            if (o.ComproFce == "") return;

            // Distinct removes duplicates, so several groups that share an account turn into a
            // single id in the database query.
            List<int> ids = grupos.Select(g => g.Cuenta).Distinct().ToList();
            var cuits = await db.Cuentas.AsNoTracking()
                .Where(c => ids.Contains(c.Numint))
                .Select(c => new { c.Numint, c.Cuit }).ToListAsync();

            // Each account maps to its numeric CUIT. Only values above zero are sent for lookup,
            // so an account whose CUIT parses to zero stays in the map but is never looked up.
            o.CuitPorCuenta = cuits.ToDictionary(c => c.Numint, c => CuitNumero(c.Cuit));

            List<long> cuitsConsultar = o.CuitPorCuenta.Values.Where(n => n > 0).Distinct().ToList();
            // With no valid CUIT, PorCuit is not assigned, and the per-group code then treats a
            // missing entry as a failed lookup.
            if (cuitsConsultar.Count == 0) return;

            // The obligation is checked as of the invoice date, and the date falls back to today
            // with the time cut off.
            DateTime fechaFactura = (pedido.FechaFactura ?? DateTime.Today).Date;
            o.PorCuit = new Dictionary<long, FceObligacion>(
                await _fceObligacionService.ConsultarVariosAsync(db, Alias, cuitsConsultar, fechaFactura));
        }

        private async Task<List<Emision>> ArmarEmisionesAsync(
            SabioDbContext.SabioDbContext db, FacturacionQuincenaFacturarDTO pedido,
            List<Linea> lineas, OpcionesFactura o)
        {
            // The lines are evaluated again before splitting, so Aplicable is current when the
            // cobrables filter reads it.
            Evaluar(lineas, false, null);

            DateTime fechaFactura = (pedido.FechaFactura ?? DateTime.Today).Date;
            List<Emision> emisiones = new List<Emision>();

            /* Con comprobante de factura de crédito se evalúa la obligación de la cuenta del grupo. */
            FceObligacion verCredito = null;
            bool discriminaVenta = false;
            bool discriminaCredito = false;
            if (o.ComproFce != "")
            {
                // The first line's account stands for the whole group. When ComproFce is set,
                // lineas must hold at least one line.
                long cuit = o.CuitPorCuenta.GetValueOrDefault(lineas[0].Cuenta);
                FceObligacion test;
                if (cuit != 0)
                {
                    test = o.PorCuit.GetValueOrDefault(cuit);
                    // A CUIT with no result in PorCuit still yields a failed obligation, so
                    // verCredito is never null once ComproFce is set.
                    if (test == null) test = new FceObligacion { Ok = false, Error = "No se pudo consultar factura de crédito." };
                }
                else test = new FceObligacion { Ok = false, Error = "La cuenta no tiene un CUIT válido para consultar factura de crédito." };
                verCredito = test;

                // Only errors that EsFalloDeServicio accepts go into FalloConsulta. The group
                // still receives the error as its notice below.
                if (!verCredito.Ok && EsFalloDeServicio(verCredito.Error))
                    o.FalloConsulta = verCredito.Error;

                short regiva = await db.Cuentas.AsNoTracking().Where(c => c.Numint == lineas[0].Cuenta).Select(c => c.Regiva).FirstOrDefaultAsync();
                discriminaVenta = await DiscriminaAsync(db, regiva, o.LibivaFac);
                // When there is no FCE configuration, the credit total reuses the FAC
                // discrimination flag.
                discriminaCredito = o.ConfigFce != null ? await DiscriminaAsync(db, regiva, o.LibivaFce) : discriminaVenta;
            }

            foreach (TrozoBoca t in PartirPorBoca(lineas, o.MapaFac, o.ErrorMapaFac))
            {
                // Lines at or below 0.0001 count as nothing to charge. A block with none of them
                // is emitted only for display.
                List<Linea> cobrables = t.Lineas.Where(l => l.Aplicable > 0.0001m).ToList();
                if (!t.Puede || cobrables.Count == 0)
                {
                    emisiones.Add(new Emision
                    {
                        Compro = o.ComproFac, Boca = t.Boca, PtoRemito = t.PtoRemito,
                        ParaVer = t.Lineas, Aviso = t.Puede ? MotivoSinAplicar(t.Lineas) : t.Aviso
                    });
                    continue;
                }

                if (verCredito == null)
                {
                    /* Sin consulta de crédito, la factura va por FAC. */
                    List<List<Linea>> repartir = PartirPorLimite(cobrables, o.ConfigFac.LimiteLineas);
                    for (int i = 0; i < repartir.Count; i++)
                        emisiones.Add(Fac(o, t, repartir[i], Ver(t, repartir[i], i == 0), ""));
                    continue;
                }

                if (!verCredito.Ok)
                {
                    emisiones.Add(new Emision { Compro = o.ComproFac, Boca = t.Boca, PtoRemito = t.PtoRemito, ParaVer = t.Lineas, Aviso = verCredito.Error });
                    continue;
                }

                /* Total con impuestos, para compararlo con el monto de ARCA. */
                decimal total;
                // Without an FCE configuration, the total is computed with FAC settings, so the
                // threshold comparison still works.
                if (o.ConfigFce == null) total = await CalcularTotalAsync(db, o.ComproFac, fechaFactura, cobrables, o.ConfigFac, discriminaVenta);
                else total = await CalcularTotalAsync(db, o.ComproFce, fechaFactura, cobrables, o.ConfigFce, discriminaCredito);

                // For example, a total of 150,000 against a MontoDesde of 100,000 with Obligado
                // true goes to the credit path. A total of 90,000 goes to FAC.
                bool factura = verCredito.Obligado && total >= verCredito.MontoDesde;
                if (!factura)
                {
                    List<List<Linea>> repartir = PartirPorLimite(cobrables, o.ConfigFac.LimiteLineas);
                    for (int i = 0; i < repartir.Count; i++)
                        emisiones.Add(Fac(o, t, repartir[i], Ver(t, repartir[i], i == 0), ""));
                    continue;
                }

                /* Factura de crédito, repartida por el límite de líneas del comprobante. */
                if (o.ConfigFce == null)
                {
                    // This notice has no Boca and no Puede, so it is only shown.
                    emisiones.Add(new Emision { Compro = o.ComproFce, PtoRemito = t.PtoRemito, ParaVer = t.Lineas, Aviso = $"No existe el comprobante {o.ComproFce} para la factura de crédito." });
                    continue;
                }
                List<List<Linea>> porFce = PartirPorLimite(cobrables, o.ConfigFce.LimiteLineas);
                for (int i = 0; i < porFce.Count; i++)
                {
                    List<Linea> lote = porFce[i];
                    List<Linea> veLote = Ver(t, lote, i == 0);
                    decimal total2;
                    // When the limit does not split the block, the block total is reused instead
                    // of being recalculated.
                    if (lote.Count == cobrables.Count) total2 = total;
                    else
                        total2 = await CalcularTotalAsync(db, o.ComproFce, fechaFactura, lote, o.ConfigFce, discriminaCredito);

                    // After the split, each lot is checked again. A lot below the threshold goes
                    // by FAC even when the whole block reached it.
                    if (!verCredito.Obligado || total2 < verCredito.MontoDesde)
                    {
                        /* El lote no alcanza el monto: va por FAC. */
                        emisiones.Add(Fac(o, t, lote, veLote, ""));
                        continue;
                    }
                    // This reads as (no entry for the sales point and no -1 fallback) or a map
                    // error. A map error therefore blocks the lot even when a boca was found.
                    if (!o.MapaFce.TryGetValue(t.PtoRemito, out short bocaFce) && !o.MapaFce.TryGetValue(-1, out bocaFce) || o.ErrorMapaFce != "")
                    {
                        emisiones.Add(new Emision { Compro = o.ComproFce, PtoRemito = t.PtoRemito, ParaVer = veLote,
                            Aviso = o.ErrorMapaFce != "" ? o.ErrorMapaFce : ("El punto de venta " + t.PtoRemito.ToString("00") + " del remito no está en BocaFce.") });
                        continue;
                    }

                    // Only here is EsFce set. The lot is recorded at the boca taken from MapaFce.
                    emisiones.Add(new Emision { Compro = o.ComproFce, Boca = bocaFce, PtoRemito = t.PtoRemito,
                        ParaGrabar = lote, ParaVer = veLote, Puede = true, EsFce = true,
                        Aviso = "Factura de crédito: el total con impuestos (" + total2.ToString("N2", Cultura) + ") llega al monto de ARCA (" + verCredito.MontoDesde.ToString("N2", Cultura) + ")." });
                }
            }

            return emisiones;
        }
    }
}
