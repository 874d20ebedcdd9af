using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Lecturas de artículos que los comprobantes hacen sobre el contexto de la empresa.
/// </summary>
public static class ArticuloService
{
    /// <summary>Porcentaje de impuestos internos (ARTICULOS.IMPINT) de cada código pedido.</summary>
    public static async Task<List<(string Codigo, decimal Pimpint)>> ObtenerPorcentajesImpuestosInternosPorArticulosAsync(
        SabioDbContext.SabioDbContext db, List<string> codigos)
    {
        var filas = await db.Articulos.AsNoTracking()
            .Where(a => codigos.Contains(a.Codigo))
            .Select(a => new { a.Codigo, a.Impint })
            .ToListAsync();
        return filas.Select(a => (a.Codigo.Trim(), a.Impint ?? 0m)).ToList();
    }
}
