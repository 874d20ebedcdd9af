/*
 * Finds neighbours of a node that are linked through the Contra column of V_Comprobantes_Base.
 * These are the voucher named by the node's Contra, plus at most 20 vouchers whose Contra names
 * the node. Each anchor's table is normalized and repeats are dropped. Its date puts it before or
 * after the node, and only anchors on the side being walked are kept. Each one is returned as a
 * "contra" link that runs from the earlier voucher to the later one, together with the anchor's
 * asient and table.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs;
using QuataTia.DTOs.Comprobantes.Trazabilidad;

namespace SabioAPI.Services.Comprobantes
{
    public partial class TrazabilidadComprobantesService : ServiceErrorBase, ITrazabilidadComprobantesService
    {
        private static async Task<List<(TrazaVinculoDTO Vinculo, int Asient, string Tabla)>> VecinosContraAsync(
            SabioDbContext.SabioDbContext db,
            TrazaNodoDTO nodo,
            bool haciaAdelante,
            CancellationToken cancellationToken)
        {
            var resultado = new List<(TrazaVinculoDTO, int, string)>();
            var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var anclaContors = new List<(int Asient, string Tabla, DateTime Fecha)>();

            // A null or zero Contra, or a Contra that names the node itself, gives no exact
            // anchor.
            if (nodo.Contra is > 0 && nodo.Contra != nodo.Asient)
            {
                var contraId = nodo.Contra.Value;
                var contraExacta = await db.V_Comprobantes_Base
                    .AsNoTracking()
                    .Where(v => v.Asient == contraId)
                    .Select(v => new
                    {
                        Asient = v.Asient,
                        Tabla = v.Tabla,
                        Fecha = v.Fecha
                    })
                    .FirstOrDefaultAsync(cancellationToken)
                    .ConfigureAwait(false);

                // Either a null row or a null Asient makes the lifted comparison false, so nothing
                // is added.
                if (contraExacta?.Asient > 0)
                {
                    // A missing date becomes DateTime.MinValue, so that anchor always counts as
                    // earlier than the node.
                    anclaContors.Add((
                        contraExacta.Asient.Value,
                        (contraExacta.Tabla ?? string.Empty).Trim().ToUpperInvariant(),
                        contraExacta.Fecha ?? DateTime.MinValue));
                }
            }

            // This is the reverse lookup: rows that name this node as their Contra. Rows without
            // an Asient and the node itself are excluded, and at most 20 rows are read.
            var anclasPorContra = await db.V_Comprobantes_Base
                .AsNoTracking()
                .Where(v =>
                    v.Contra == nodo.Asient &&
                    v.Asient != null &&
                    v.Asient != nodo.Asient)
                .Select(v => new
                {
                    Asient = v.Asient,
                    Tabla = v.Tabla,
                    Fecha = v.Fecha
                })
                .Take(20)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            foreach (var a in anclasPorContra)
            {
                if (a.Asient is > 0)
                {
                    anclaContors.Add((
                        a.Asient.Value,
                        (a.Tabla ?? string.Empty).Trim().ToUpperInvariant(),
                        a.Fecha ?? DateTime.MinValue));
                }
            }

            // The same voucher can come from both queries, so anchors are deduplicated by asient
            // and table.
            foreach (var ancla in anclaContors)
            {
                if (string.IsNullOrEmpty(ancla.Tabla))
                {
                    continue;
                }

                var key = $"{ancla.Asient}|{ancla.Tabla}";
                if (!vistos.Add(key))
                {
                    continue;
                }

                // Equal dates count as earlier, so an anchor dated the same as the node is
                // returned only on a backward walk.
                var esAnteriorAlNodo = ancla.Fecha <= nodo.Fecha;
                // A forward walk keeps only later anchors, and a backward walk keeps only earlier
                // or same-dated ones.
                if (haciaAdelante == esAnteriorAlNodo)
                {
                    continue;
                }

                // The link runs from the earlier voucher to the later one. On a forward walk the
                // node is therefore Desde and the anchor is Hasta.
                var desdeAsient = esAnteriorAlNodo ? ancla.Asient : nodo.Asient;
                var desdeTabla = esAnteriorAlNodo ? ancla.Tabla : nodo.Tabla;
                var hastaAsient = esAnteriorAlNodo ? nodo.Asient : ancla.Asient;
                var hastaTabla = esAnteriorAlNodo ? nodo.Tabla : ancla.Tabla;
                resultado.Add(
                (
                    new TrazaVinculoDTO
                    {
                        DesdeAsient = desdeAsient,
                        DesdeTabla = desdeTabla,
                        HastaAsient = hastaAsient,
                        HastaTabla = hastaTabla,
                        Tipo = "contra"
                    },
                    ancla.Asient,
                    ancla.Tabla));
            }

            return resultado;
        }
    }

}
