/*
 * Helpers for biweekly invoicing that look up price lists and compute invoice totals. Voucher
 * codes map to list numbers, keeping only the positive values ListaSinObra derives from each
 * voucher's Compor field. Each line's numeric Lista text is rewritten into a readable label, and
 * the invoice gets a combined list summary. Totals come from splitting lines into exempt and up to
 * two VAT-rate buckets. Perceptions from _percepcionesService are added only when the config
 * enables one, using the per-line net unit prices recorded during that pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.FacturacionQuincena;

namespace SabioAPI.Services.Domain;

public partial class FacturacionQuincenaService : ServiceErrorBase, IFacturacionQuincenaService
{
    /// <summary>
    /// Blank codes are dropped and duplicates collapsed, and an empty set returns the empty map
    /// without querying; the result is looked up ignoring case.
    /// </summary>
    private static async Task<Dictionary<string, short>> ListasPorComprobanteAsync(
        SabioDbContext.SabioDbContext db, IEnumerable<string> codigos)
    {
        var resultado = new Dictionary<string, short>(StringComparer.OrdinalIgnoreCase);
        var claves = codigos
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c!)
            .Distinct()
            .ToList();
        if (claves.Count == 0)
            return resultado;

        var filas = await db.Comprobantes.AsNoTracking()
            .Where(c => claves.Contains(c.Codigo))
            .Select(c => new { c.Codigo, c.Compor })
            .ToListAsync();

        foreach (var fila in filas)
        {
            var lista = ListaSinObra(fila.Compor);
            // Codes with no matching row or a non-positive list never appear in the map.
            if (lista > 0 && !string.IsNullOrEmpty(fila.Codigo))
                resultado[fila.Codigo] = lista;
        }
        return resultado;
    }

    /// <summary>
    /// Rewrites each line's Lista in place: non-numeric or non-positive values become "", and valid
    /// numbers become "n description" or just "n" when no description exists. For example, lines
    /// "3","3","x" with list 3 described "General" become "3 General","3 General","", and Listas
    /// becomes "3 General".
    /// </summary>
    private static async Task ResolverNombresListasAsync(
        SabioDbContext.SabioDbContext db, List<FacturacionQuincenaVistaFacturaDTO> facturas)
    {
        var ids = facturas
            .SelectMany(f => f.Lineas)
            .Select(l => short.TryParse(l.Lista, out var p) ? p : (short)0)
            .Where(n => n > 0)
            .Distinct()
            .ToList();

        // The query is skipped when no line carries a valid list number.
        var listas = ids.Count == 0
            ? []
            : await db.Listaprecios.AsNoTracking()
                .Where(l => ids.Contains(l.Numero))
                .Select(l => new { l.Numero, l.Descri })
                .ToListAsync();

        foreach (var factura in facturas)
        {
            foreach (var linea in factura.Lineas)
            {
                if (!short.TryParse(linea.Lista, out var n) || n <= 0)
                {
                    linea.Lista = "";
                }
                else
                {
                    var descri = listas.FirstOrDefault(x => x.Numero == n)?.Descri;
                    linea.Lista = string.IsNullOrWhiteSpace(descri) ? n.ToString() : n.ToString() + " " + descri.Trim();
                }
            }
            factura.Listas = string.Join(" · ", factura.Lineas
                .Select(l => l.Lista)
                .Where(s => s != "")
                .Distinct());
        }
    }

    /// <summary>
    /// Strips VAT from prices unless disiva is set, applies line discounts and accumulates
    /// per-bucket net and VAT at 4 decimals. It adds perceptions when enabled and rounds to 2
    /// decimals.
    /// </summary>
    private async Task<decimal> CalcularTotalAsync(
        SabioDbContext.SabioDbContext db, string compro, DateTime fecha,
        List<Linea> lineas, ComprobanteConfigDTO config, bool disiva)
    {
        decimal neto1 = 0m, neto2 = 0m, exento = 0m, iva1 = 0m, iva2 = 0m;
        decimal tasa1 = 0m, tasa2 = 0m;
        decimal descuento = 0m;
        var netos = new decimal[lineas.Count];

        for (int i = 0; i < lineas.Count; i++)
        {
            var l = lineas[i];
            // Budgets treat every line as tax-free, and negative rates are clamped to zero.
            var tasa = Math.Max(0m, config.EsPresupuesto ? 0m : l.Iva);
            // Example: price 121 at 21% gives 100; with 10% discount unitario is 90; quantity 2
            // gives importe 180, iva 37.8 and descuento 20.
            var precio = disiva || tasa == 0m ? l.Precio : l.Precio / (1m + tasa / 100m);
            var unitario = precio * (1m - l.Descue / 100m);
            var importe = Math.Round(unitario * l.Cantidad, 4);
            var iva = Math.Round(importe * tasa / 100m, 4);
            // LineaPercepcion reads this discounted unit net by the same index.
            netos[i] = unitario;
            descuento += Math.Round((precio - unitario) * l.Cantidad, 4);

            if (tasa == 0m)
            {
                exento += importe;
            }
            else if (tasa1 == 0m || tasa == tasa1)
            {
                tasa1 = tasa;
                neto1 += importe;
                iva1 += iva;
            }
            else if (tasa2 == 0m || tasa == tasa2)
            {
                tasa2 = tasa;
                neto2 += importe;
                iva2 += iva;
            }
            else
            {
                neto1 += importe;
                iva1 += iva;
            }
        }

        // Each bucket is rounded before summing; the final 2-decimal rounding happens on return.
        var total = Math.Round(neto1, 4) + Math.Round(neto2, 4) + Math.Round(exento, 4)
                  + Math.Round(iva1, 4) + Math.Round(iva2, 4);

        if (config.CalculaPercepIVA || config.CalculaPercepIIBB || config.CalculaPercepMunicipal || config.CalculaPercepIIBBNLP)
        {
            var codigos = lineas
                .Select(l => CodArt(l.CodArt))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var arts = await db.Articulos.AsNoTracking()
                .Where(a => codigos.Contains(a.Codigo))
                .Select(a => new { a.Codigo, a.Tippro, a.Percep })
                .ToDictionaryAsync(a => a.Codigo, a => (Tippro: a.Tippro, Percep: a.Percep), StringComparer.OrdinalIgnoreCase);

            // Cuenta comes from the first line, so this path requires at least one line; Tasa is
            // fixed at 1 and config.Tipo 2 marks purchases.
            var percepciones = await _percepcionesService.CalcularAsync(db, new CalcularPercepcionesRequest
            {
                CodigoComprobante = compro,
                Cuenta = lineas[0].Cuenta,
                Fecha = fecha,
                Tasa = 1m,
                EsCompras = config.Tipo == 2,
                NoDiscriminaIva = !disiva,
                Descuento = descuento,
                Lineas = lineas.Select((l, i) => LineaPercepcion(l, i, netos, arts)).ToList()
            }, config);

            total += percepciones.TotalPercepciones;
        }

        return Math.Round(total, 2);
    }

    /// <summary>Línea para el cálculo de percepciones: el neto unitario que dejó CalcularTotalAsync y los datos fiscales del artículo.</summary>
    private static CalcularPercepcionesLineaDTO LineaPercepcion(
        Linea l, int i, decimal[] netos, Dictionary<string, (short Tippro, string? Percep)> arts)
    {
        // An article missing from the lookup leaves art at its default, so Tippro is 0 and Percep
        // null.
        arts.TryGetValue(CodArt(l.CodArt), out var art);
        return new CalcularPercepcionesLineaDTO
        {
            CodArt = CodArt(l.CodArt),
            Cantidad = l.Cantidad,
            Iva = l.Iva,
            MontoNeto = netos[i],
            Tippro = art.Tippro,
            Percep = art.Percep
        };
    }
}
