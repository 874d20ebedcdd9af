/*
 * Helpers for the order-management service: finding the week that covers a date, inserting or
 * updating an account's weekly quota row, and a fixed day sequence with a private holder of lookup
 * tables keyed by week, day and form.
 */
using QuataTia.Calculators.Faenas;
using QuataTia.DTOs.Faenas.Pedidos;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace SabioAPI.Services.Faenas
{
    public partial class FaenasGestionPedidosService : FaenasServiceBase, IFaenasGestionPedidosService
    {
        #region Helpers

        /// <summary>
        /// Tries an exact match on the week's start date first, then falls back to any week whose
        /// range contains the date, returning null if neither matches.
        /// </summary>
        private static async Task<Fae_SemanasModel> BuscarSemanaAsync(SabioDbContext.SabioDbContext db, DateTime fecha)
        {
            DateTime d = fecha.Date;
            var s = await db.Fae_Semanas.AsNoTracking().FirstOrDefaultAsync(x => x.Fecdes == d);
            return s ?? await db.Fae_Semanas.AsNoTracking().FirstOrDefaultAsync(x => x.Fecdes <= d && x.Fechas >= d);
        }
        /// <summary>
        /// Materializa en Sab_semmed el nuevo cupo medias por boca+semana:
        /// si la fila NO existe la CREA; si existe la actualiza.
        /// </summary>
        private static async Task UpsertCupoBocaAsync(FaePedidosContext ped, int semana, int cuenta, int medias, int calidad)
        {
            var m = await ped.SemMedias.FirstOrDefaultAsync(x => x.Semana == semana && x.Cuenta == cuenta);
            // Negative counts are stored as zero, so -3 becomes 0.
            int cupo = Math.Max(0, medias);
            // A quality of zero or less falls back to 1.
            int calmed = calidad > 0 ? calidad : 1;
            // New rows take the next number that ProximoAsync derives from existing Numero values.
            if (m == null)
                ped.SemMedias.Add(new FaeSemmedFila { Numero = await FaePedidosContext.ProximoAsync(ped.SemMedias, x => x.Numero), Semana = semana, Cuenta = cuenta, Medped = cupo, Calmed = calmed });
            else { m.Medped = cupo; m.Calmed = calmed; }
            // Saves every pending change tracked by ped, including any the caller made before this
            // call.
            await ped.SaveChangesAsync();
        }

        #endregion

        private static readonly short[] DiasInforme = { 2, 3, 4, 5, 1 };

        /// <summary>
        /// Init-only properties marked null-forgiving, so whoever creates one must set all four.
        /// </summary>
        private sealed class OrigenInforme
        {
            public List<short> Dias { get; init; } = null!;
            public HashSet<short> Validos { get; init; } = null!;
            public Dictionary<(int Semana, short Dia, int Forma), short?> Origenes { get; init; } = null!;
            public Dictionary<(int Semana, short Dia, int Forma), short?> Cronograma { get; init; } = null!;
        }
    }
}
