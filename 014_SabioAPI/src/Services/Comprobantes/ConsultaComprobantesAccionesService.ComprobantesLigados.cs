/*
 * Turns groups of linked voucher ids, each with a total, an applied amount and a step offset, into
 * display lines appended to the caller's list. One method reads accounting movements keyed by
 * Asient and the other reads non-accounting movements keyed by Numint. Both then load voucher
 * definitions for the fetched Compro codes in one batch and add one line per group, in group
 * order.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using QuataTia.DTOs.ComprobantesNoCon;
using SabioDbContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SabioAPI.Services.Comprobantes
{
    public partial class ConsultaComprobantesAccionesService : IConsultaComprobantesAccionesService
    {
        /// <summary>
        /// Groups whose Asient has no matching movement row add no line. Existing entries in lineas
        /// are kept.
        /// </summary>
        public async Task CargarComprobantesLigados(IEnumerable<(int Asient, decimal Total, decimal Importe, int Salto)> grupos, SabioDbContext.SabioDbContext db, List<ComprobanteAplicacionLineaDTO> lineas)
        {
            // Ids of zero or below are dropped before querying, so an input with only such ids
            // returns without touching the database.
            var gruposValidos = grupos.Where(g => g.Asient > 0).ToList();
            if (gruposValidos.Count == 0) return;

            // Distinct keeps the IN list short when several groups share one entry.
            var asientosLigados = gruposValidos.Select(g => g.Asient).Distinct().ToList();

            var movs = await db.Movcontables.AsNoTracking()
                .Where(m => asientosLigados.Contains(m.Asient))
                .Select(m => new { m.Asient, m.Fecha, m.Compro, m.Nrocom })
                .ToListAsync();
            // ToDictionary throws if the query returns two rows with the same Asient, so each
            // entry must map to one movement row.
            var movPorAsient = movs.ToDictionary(m => m.Asient);

            // Definitions are fetched once for all movements rather than once per group.
            var definicionPorCompro = await CargarDefinicionesComprobanteAsync(db, movs.Select(m => m.Compro));

            foreach (var g in gruposValidos)
            {
                // Repeated Asient values in the groups each produce their own line from the same
                // movement.
                if (!movPorAsient.TryGetValue(g.Asient, out var mc)) continue;
                definicionPorCompro.TryGetValue(mc.Compro, out var def);         // TIPCOM y denominación oficial de la tabla Comprobantes.
                lineas.Add(new ComprobanteAplicacionLineaDTO
                {
                    Asient = g.Asient,
                    Tabla = string.IsNullOrWhiteSpace(def.Tabla) ? TablaContables : def.Tabla,
                    Tipcom = def.Tipcom,
                    Compro = mc.Compro,
                    Nrocom = FormatearNroCom(mc.Nrocom),
                    Fecha = mc.Fecha,
                    Total = g.Total,
                    Importe = g.Importe,
                    Salto = g.Salto,
                    Paso = g.Salto < 0 ? "Vino de" : (g.Salto > 0 ? "Siguió a" : "Relacionado"),
                    TipoVinculo = g.Salto > 0 ? "Facturado" : "Origen"
                });
            }
        }

        public async Task CargarComprobantesLigadosNoContables(IEnumerable<(int Asient, decimal Total, decimal Importe, int Salto)> grupos, SabioDbContext.SabioDbContext db, List<ComprobanteAplicacionLineaDTO> lineas)
        {
            var gruposValidos = grupos.Where(g => g.Asient > 0).ToList();
            if (gruposValidos.Count == 0) return;

            var idsNoCont = gruposValidos.Select(g => g.Asient).Distinct().ToList();

            // Here the group's Asient value is matched against Numint, the non-accounting internal
            // number.
            var movs = await db.Movnocontables.AsNoTracking()
                .Where(m => idsNoCont.Contains(m.Numint))
                .Select(m => new { m.Numint, m.Fecha, m.Compro, m.Nrocom })
                .ToListAsync();
            // A repeated Numint in the fetched rows makes ToDictionary throw.
            var movPorNumint = movs.ToDictionary(m => m.Numint);

            var definicionPorCompro = await CargarDefinicionesComprobanteAsync(db, movs.Select(m => m.Compro));

            foreach (var g in gruposValidos)
            {
                if (!movPorNumint.TryGetValue(g.Asient, out var mc)) continue;
                definicionPorCompro.TryGetValue(mc.Compro, out var def);         // TIPCOM y Denominacionid oficial del comprobante.
                lineas.Add(new ComprobanteAplicacionLineaDTO
                {
                    Asient = g.Asient,
                    Tabla = string.IsNullOrWhiteSpace(def.Tabla) ? TablaNoContables : def.Tabla,
                    Tipcom = def.Tipcom,
                    Compro = mc.Compro,
                    Nrocom = FormatearNroCom(mc.Nrocom),
                    Fecha = mc.Fecha,
                    Total = g.Total,
                    Importe = g.Importe,
                    Salto = g.Salto,
                    Paso = g.Salto < 0 ? "Vino de" : (g.Salto > 0 ? "Siguió a" : "Relacionado"),
                    TipoVinculo = g.Salto < 0 ? "Origen" : "Continuación"
                });
            }
        }
    }
}
