/*
 * Builds a map from weekday to allowed order forms for one account. It reads the account's
 * schedule, global availability and blocks from the orders context without tracking, then filters
 * the forms day by day. A fallback fills the map from active forms only when filtering leaves
 * every day empty.
 */
using System.Diagnostics.CodeAnalysis;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.Calculators.Faenas;
using QuataTia.DTOs.Faenas.Pedidos;
using SabioDbContext;

namespace SabioAPI.Services.Faenas;

public partial class FaenasGestionPedidosService : FaenasServiceBase, IFaenasGestionPedidosService
{
    /// <summary>
    /// Formas de pedido permitidas por día de la semana para una boca: usa su cronograma o, si no tiene,
    /// la disponibilidad global; quita las bloqueadas y, si no queda nada, recurre a las formas activas
    /// en los días de su calendario.
    /// </summary>
    private static async Task<Dictionary<short, List<int>>> FormasPorDiaAsync(PedidoBocaDTO boca, FaePedidosContext ped)
    {
        var cronograma = await ped.Cronogramas.AsNoTracking()
            .Where(c => c.Cuenta == boca.Cuenta)
            .Select(c => new { c.Diasem, c.Forped })
            .ToListAsync();

        // Global availability is queried only when the account has no schedule rows; otherwise an
        // empty list stands in so the loop never reads it.
        var disponibles = cronograma.Count == 0
            ? await ped.Disponibles.AsNoTracking().ToListAsync()
            : new List<FaeDispgloFila>();

        var bloqueos = await ped.Bloqueos.AsNoTracking()
            .Where(b => b.Cuenta == boca.Cuenta)
            .ToListAsync();

        var dias = cronograma.Count > 0
            ? cronograma.Select(c => c.Diasem).Distinct().ToList()
            : boca.Dias;

        var resultado = new Dictionary<short, List<int>>();
        foreach (var dia in dias)
        {
            var formas = cronograma.Count > 0
                ? cronograma.Where(c => c.Diasem == dia).Select(c => c.Forped).ToHashSet()
                : disponibles.Where(d => d.Diasem == dia).Select(d => d.Forped).ToHashSet();

            // An empty boca.Formas means no restriction. For example, schedule forms {1,3}
            // intersected with {3,4} leave {3}.
            if (boca.Formas.Count > 0)
                formas.IntersectWith(boca.Formas);

            foreach (var bloqueo in bloqueos.Where(b => b.Diasem == dia))
            {
                // Blocks apply after the intersection. A block with no form empties the whole day,
                // while one with a form removes only that form, so a block on form 3 would leave
                // the example day empty.
                if (!bloqueo.Forped.HasValue)
                    formas.Clear();
                else
                    formas.Remove(bloqueo.Forped.Value);
            }

            // Days left without forms are omitted rather than stored as empty lists.
            if (formas.Count > 0)
                resultado[dia] = formas.ToList();
        }

        // The fallback ignores blocks and runs only when no day kept any form.
        if (resultado.Count == 0)
        {
            var formasActivas = boca.Formas.Count > 0
                ? boca.Formas
                : await ped.Formas.AsNoTracking()
                    .Where(f => f.Activo == "S")
                    .Select(f => f.Numero)
                    .ToListAsync();

            IReadOnlyList<short> calendario = boca.Dias.Count > 0
                ? boca.Dias
                : PedidoMediasCalculator.CalendarioDesde(boca.DiaInicial);

            // Non-positive and repeated days are skipped. Each day gets its own list copy. If no
            // active forms exist, the result stays empty.
            foreach (var dia in calendario.Where(d => d > 0).Distinct())
            {
                if (formasActivas.Count > 0)
                    resultado[dia] = formasActivas.ToList();
            }
        }

        return resultado;
    }
}
