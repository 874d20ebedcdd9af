using Microsoft.EntityFrameworkCore;

using SabioAPI.Interfaces;

using QuataTia.DTOs.ComprobantesNoCon;

using SabioDbContext;

namespace SabioAPI.Services.Comprobantes;

public partial class ConsultaComprobantesAccionesService : IConsultaComprobantesAccionesService
{
    /// <summary>
    /// Arma los impuestos de una nota liquidada hacia Ralmevan: un registro de IVA por cada alicuota de la cabecera con
    /// IVA distinto de cero, las percepciones del detalle de impuestos del asiento (agrupadas por concepto de Ralmevan) y
    /// el total. Importe = neto renglones + IVA + percepciones; tiene que dar el Total de la nota (tolerancia 0,05).
    /// </summary>
    /// <returns>Los impuestos armados / error de negocio.</returns>
    private async Task<(List<ImpuestoNotaLiquidoRalmevan> Impuestos, decimal NetoIva, string? Error)> ArmarImpuestosNotaLiquidadaAsync(SabioDbContext.SabioDbContext db,
        ConfigRalmevanApi cfg, MovcontablesModel cab, int asiento, decimal netoRenglones)
    {
        List<ImpuestoNotaLiquidoRalmevan> impuestos = new();

        // Si la cabecera no informa la alicuota se calcula a partir del neto y el IVA
        foreach ((decimal? alicOverride, decimal? neto, decimal? iva) in new[] { (cab.Alicu1, cab.Neto1, cab.Iva1), (cab.Alicu2, cab.Neto2, cab.Iva2) })
        {
            // A rate whose IVA rounds to zero adds no record, even when it has neto.
            if (Math.Round(iva ?? 0m, 2) == 0m)
                continue;

            // With no alicuota in the header, the rate comes from IVA over neto, rounded to one
            // decimal: IVA 105 on neto 1000 gives 10.5; IVA 210 on 1000 gives 21.0. With neither,
            // the rate is 0 and has no concept.
            decimal alic = alicOverride is > 0m ? alicOverride.Value
                : neto is > 0m ? Math.Round((iva ?? 0m) / neto.Value * 100m, 1)
                : 0m;

            // One rate without a concept rejects the whole note. The partial list still comes
            // back, so callers must check Error first.
            string? codCptIva = CodCptIvaRalmevan(alic);
            if (codCptIva is null)
                return (impuestos, 0m, $"El IVA al {alic:0.##}% no tiene concepto en Ralmevan (IVA001 21%, IVA002 10,5%).");

            impuestos.Add(new ImpuestoNotaLiquidoRalmevan("I", codCptIva, alic, Math.Round(iva ?? 0m, 2)));
        }

        // Las percepciones se toman del detalle de impuestos de la nota
        var percepciones = await (
            from d in db.Detimpuestos.AsNoTracking()
            join i in db.Impuestos.AsNoTracking() on d.Numimp equals i.Numero
            where d.Asiento == asiento
            group d by new { d.Numimp, i.Nombre } into g
            orderby g.Key.Numimp
            select new { g.Key.Numimp, g.Key.Nombre, Alicuota = g.Max(x => x.Alicuo), Monto = g.Sum(x => x.Monto) })
            .ToListAsync();

        var conMonto = percepciones.Where(p => Math.Round(p.Monto ?? 0m, 2) != 0m).ToList();
        // The setting is required only when some percepcion has a nonzero amount. Notes with only
        // IVA pass without it.
        if (conMonto.Count > 0 && cfg.CodigosImpuestos is null)
            return (impuestos, 0m, "Falta el parametro general APITUTTOIM con el concepto de Ralmevan de cada percepcion (numImp-codCpt).");

        foreach (var p in conMonto)
        {
            // CodigosImpuestos is not null here, because conMonto is non-empty and the previous
            // check returned otherwise.
            if (!cfg.CodigosImpuestos.TryGetValue(p.Numimp, out string? codCpt))
                return (impuestos, 0m, $"El impuesto {p.Numimp} ({p.Nombre?.Trim()}) no tiene concepto de Ralmevan en APITUTTOIM.");

            decimal monto = Math.Round(p.Monto ?? 0m, 2);
            // The search also covers the IVA records already added, so a percepcion whose concept
            // matches an IVA concept is added onto that IVA record.
            int idxExistente = impuestos.FindIndex(x => x.CodCpt == codCpt);
            if (idxExistente >= 0)
            {
                // Dos impuestos que comparten concepto en Ralmevan se suman en uno solo
                impuestos[idxExistente] = impuestos[idxExistente] with { Importe = impuestos[idxExistente].Importe + monto };
            }
            else
            {
                impuestos.Add(new ImpuestoNotaLiquidoRalmevan("P", codCpt, p.Alicuota ?? 0m, monto));
            }
        }

        // El importe tiene que dar el Total de la nota; ante una diferencia mayor a la tolerancia se rechaza
        decimal importeTotal = netoRenglones + impuestos.Sum(x => x.Importe);
        // The tolerance absorbs rounding between header and records. With a Total of 1210.00, an
        // importe of 1210.04 passes and 1210.06 is rejected.
        if (Math.Abs(importeTotal - Math.Round(cab.Total, 2)) > 0.05m)
            return (impuestos, 0m, $"Los remitos ({netoRenglones:N2}) mas IVA y percepciones ({importeTotal - netoRenglones:N2}) no dan el total "
                + $"de la nota ({cab.Total:N2}). Revisar remitos liquidados en parte o impuestos sin concepto de Ralmevan.");

        // The total record goes in after the check and after importeTotal is computed, so it is
        // never counted in its own sum.
        impuestos.Add(new ImpuestoNotaLiquidoRalmevan("T", CodCptTotalRalmevan, 0m, importeTotal));

        return (impuestos, importeTotal, null);
    }

    /// <summary>
    /// Tipo y tabla de cada comprobante, por codigo (sin distinguir mayusculas). Los codigos vacios se descartan.
    /// </summary>
    public async Task<Dictionary<string, (short Tipo, string Tabla)>> ResolverContabilidades1sa(SabioDbContext.SabioDbContext db, IEnumerable<string> codigos)
    {
        // Dedupe ignores case, and only the first spelling of each code is kept.
        List<string> lista = codigos.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // An empty list returns before querying the database.
        if (lista.Count == 0)
            return new Dictionary<string, (short, string)>(StringComparer.OrdinalIgnoreCase);

        var comprobantes = await db.Comprobantes.AsNoTracking()
            .Where(c => lista.Contains(c.Codigo))
            .Select(c => new { c.Codigo, c.Tipo, c.Tabla })
            .ToListAsync();

        return comprobantes.ToDictionary(c => c.Codigo, c => (c.Tipo, c.Tabla), StringComparer.OrdinalIgnoreCase);
    }
}
