/*
 * Groups movement projections by the chosen dimension, for the statistics service to build one row
 * per group.
 */
using System.Linq.Expressions;
using DocumentFormat.OpenXml;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs;
using QuataTia.DTOs.Estadisticas.Mov;
using SabioDbContext;

namespace SabioAPI.Services;

public partial class EstadisticasMovService
{
    /// <summary>
    /// Key and name together form the grouping key, so one key with two different names gives two
    /// groups. A blank name shows as "Sin datos".
    /// </summary>
    private static List<(string? Key, string Nombre, List<MovProjection> Movs)> AgruparPorClave(
        List<MovProjection> movs,
        EstadisticasMovDimension dimension,
        EstadisticasMovValorMetrica valorMetrica)
    {
        // For percentage-of-share metrics, groups whose aggregated amount is 0 are dropped, so
        // they get no row.
        return [.. movs
            .GroupBy(m => (Key: ClaveDimension(m, dimension), Nombre: NombreDimension(m, dimension)))
            .Where(g => !valorMetrica.EsPorcentajeRepresentacion()
                || MontoAgregado(g.ToList(), valorMetrica) != 0)
            .Select(g => (
                Key: g.Key.Key,
                Nombre: string.IsNullOrWhiteSpace(g.Key.Nombre) ? "Sin datos" : g.Key.Nombre.Trim(),
                Movs: g.ToList()))];
    }
}
