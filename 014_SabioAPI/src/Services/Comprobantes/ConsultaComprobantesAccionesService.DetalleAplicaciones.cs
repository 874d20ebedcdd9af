/*
 * Builds the list of application lines linked to one accounting entry. It loads every application
 * row where the entry is the origin or the destination, then runs narrow queries for three
 * lookups: the voucher code and number of each involved entry, the type and table of those codes,
 * and the settlement document for each origin-destination pair. ArmarLinea turns each row into a
 * line seen from the queried entry, using those lookups. Both the empty and the non-empty paths
 * pass their result through AgregarVinculoContraAsync and DeduplicarAplicaciones before returning.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes
{
    public partial class ConsultaComprobantesAccionesService : IConsultaComprobantesAccionesService
    {
        public async Task<List<ComprobanteAplicacionLineaDTO>> DetalleAplicacionesAsync(SabioDbContext.SabioDbContext db, int asient)
        {
            List<DetaplicacionesModel> aplicaciones = await db.Detaplicaciones
                .AsNoTracking()
                .Where(d => d.Origen == asient || d.Destin == asient)
                .ToListAsync();

            // With no application rows, the lookup queries are skipped and the result holds only
            // what AgregarVinculoContraAsync adds.
            if (aplicaciones.Count == 0)
            {
                List<ComprobanteAplicacionLineaDTO> sinDestino = [];
                await AgregarVinculoContraAsync(db, sinDestino, asient);
                return DeduplicarAplicaciones(sinDestino);
            }

            // Holds the queried entry and every counterpart, once each. For example, rows (5,9)
            // and (9,12) with asient 9 give ids {5,9,12}.
            int[] ids = [.. aplicaciones.SelectMany(a => new[] { a.Origen, a.Destin }).Distinct()];

            // Movcontables filtrados solo por los asientos que necesitamos (no toda la tabla).
            List<(int Asient, string Compro, string Nrocom)> movRows = await db.Movcontables
                .AsNoTracking()
                .Where(m => ids.Contains(m.Asient))
                .Select(m => new ValueTuple<int, string, string>(m.Asient, m.Compro, m.Nrocom))
                .ToListAsync();

            // ToDictionary needs one Movcontables row per entry, because a repeated Asient makes
            // it throw.
            Dictionary<int, (string Compro, string Nrocom)> movDict = movRows.ToDictionary(m => m.Asient, m => (m.Compro, m.Nrocom));

            // Only codes of entries found in Movcontables are looked up. An entry missing there
            // ends up with no code and the default type and table.
            string[] codigos = movDict.Values.Select(m => m.Compro).Distinct().ToArray();

            List<(string Codigo, short Tipo, string Tabla)> comprobantesRows = await db.Comprobantes
                .AsNoTracking()
                .Where(c => codigos.Contains(c.Codigo))
                .Select(c => new ValueTuple<string, short, string>(c.Codigo, (short)c.Tipo, c.Tabla))
                .ToListAsync();

            // Diccionario ordinal-ignore-case: cubre diferencias de mayúsculas entre Movcontables.Compro
            // y Comprobantes.Codigo.
            Dictionary<string, (short Tipo, string Tabla)> defDict = comprobantesRows
                .ToDictionary(
                    c => c.Codigo,
                    c => ((short)c.Tipo, c.Tabla),
                    StringComparer.OrdinalIgnoreCase);

            // Diccionario par (Origen, Destin) → compro-nro del CancelatorioModel correspondiente.
            Dictionary<(int Origen, int Destin), string> cancelDict = [];
            // A failure here only logs a warning and leaves cancelDict empty, so the lines carry
            // an empty Cancelatorio instead of the whole method failing.
            try
            {
                var cancelProj = await db.Detcancelatorios
                    .AsNoTracking()
                    .Join(db.Cancelatorios.AsNoTracking(), dc => dc.Numint, c => c.Numint, (dc, c) => new { dc, c })
                    .Where(t => ids.Contains(t.dc.Origen) || ids.Contains(t.dc.Destin))
                    .Select(t => new { t.dc.Origen, t.dc.Destin, t.c.Compro, t.c.Nrocom })
                    .ToListAsync();

                // When a pair has several settlement rows, only the first one returned by the
                // query is kept.
                foreach (var g in cancelProj.GroupBy(c => (c.Origen, c.Destin)))
                {
                    cancelDict[g.Key] = FormatearComproNro(g.First().Compro, g.First().Nrocom);
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "ConsultaComprobantesAccionesService: no se pudo armar cancelatorio de aplicaciones");
            }

            // Sorting by origin and then destination fixes the line order that is handed to
            // deduplication.
            var lineas = aplicaciones
                .OrderBy(a => a.Origen)
                .ThenBy(a => a.Destin)
                .Select(a => ArmarLinea(a, asient, movDict, defDict, cancelDict))
                .ToList();

            // Links added here come after the application lines in the list.
            await AgregarVinculoContraAsync(db, lineas, asient);

            return DeduplicarAplicaciones(lineas);
        }

        /// <summary>
        /// Una línea por aplicación: el otro lado de la aplicación visto desde el asiento consultado,
        /// con su código y número, tipo y tabla del comprobante, y el cancelatorio del par si lo hay.
        /// </summary>
        private static ComprobanteAplicacionLineaDTO ArmarLinea(
            DetaplicacionesModel a,
            int asient,
            Dictionary<int, (string Compro, string Nrocom)> movDict,
            Dictionary<string, (short Tipo, string Tabla)> defDict,
            Dictionary<(int Origen, int Destin), string> cancelDict)
        {
            // When the entry is the origin, the line shows the destination (a later document);
            // otherwise it shows the origin it came from.
            var esOrigen = a.Origen == asient;
            // Worked case: with asient 9 and row (5,9), esOrigen is false and otro is 5, so the
            // line gets Salto -1, EsAnterior true and Paso "Vino de".
            var otro = esOrigen ? a.Destin : a.Origen;
            // If otro has no Movcontables row, mov is the default tuple with null Compro and
            // Nrocom. The next line then keeps def at default (Tipo 0, Tabla null), so Tabla falls
            // back to TablaContables.
            movDict.TryGetValue(otro, out var mov);
            var def = mov.Compro != null && defDict.TryGetValue(mov.Compro, out var d) ? d : default;

            // Asient, Compro and Nrocom describe only the other side, while Origen and Destino
            // describe both ends of the row regardless of direction.
            return new ComprobanteAplicacionLineaDTO
            {
                Asient = otro,
                Tabla = string.IsNullOrWhiteSpace(def.Tabla) ? TablaContables : def.Tabla.Trim().ToUpperInvariant(),
                Tipcom = def.Tipo,
                Compro = mov.Compro ?? string.Empty,
                Nrocom = FormatearNroCom(mov.Nrocom),
                Importe = a.Monto,
                Salto = esOrigen ? 1 : -1,
                EsAnterior = !esOrigen,
                Paso = esOrigen ? "Siguió a" : "Vino de",
                TipoVinculo = esOrigen ? "Aplicado" : "Origen",
                Cancelatorio = cancelDict.GetValueOrDefault((a.Origen, a.Destin), string.Empty),
                Origen = FormatearComproNro(movDict.GetValueOrDefault(a.Origen).Compro, movDict.GetValueOrDefault(a.Origen).Nrocom),
                Destino = FormatearComproNro(movDict.GetValueOrDefault(a.Destin).Compro, movDict.GetValueOrDefault(a.Destin).Nrocom)
            };
        }
    }
}
