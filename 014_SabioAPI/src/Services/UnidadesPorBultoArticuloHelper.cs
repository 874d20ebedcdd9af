/*
 * Writes a unit-per-bundle quantity into Articulos.Cantid from line items. Lines with a positive
 * quantity and a code are kept, and for each trimmed code the last line wins. The matching
 * articles are loaded, and only the ones whose value differs are changed. No SaveChanges is called
 * here, so the changes stay tracked in the context.
 */
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services;

/// <summary>
/// Actualiza Articulos.Cantid (unidad por bulto) con la cantidad de los renglones
/// que traen bulto > 0.
/// </summary>
internal static class UnidadesPorBultoArticuloHelper
{
    public static async Task ActualizarAsync(
        SabioDbContext.SabioDbContext db,
        IEnumerable<(string? Codigo, decimal CantiN)> renglones)
    {
        // Example: ("A1 ", 6) followed by ("A1", 12) collapses to A1 → 12.
        var porArticulo = renglones
            .Where(r => r.CantiN > 0 && !string.IsNullOrWhiteSpace(r.Codigo))
            .GroupBy(r => r.Codigo!.Trim())
            .ToDictionary(g => g.Key, g => g.Last().CantiN);

        if (porArticulo.Count == 0)
        {
            return;
        }

        var codigos = porArticulo.Keys.ToList();
        var articulos = await db.Articulos
            .Where(a => codigos.Contains(a.Codigo))
            .ToListAsync();

        foreach (var articulo in articulos)
        {
            // The stored code is trimmed so it matches the trimmed keys built above.
            if (porArticulo.TryGetValue(articulo.Codigo.Trim(), out var nuevoBulto) &&
                articulo.Cantid != nuevoBulto)
            {
                articulo.Cantid = nuevoBulto;
            }
        }
    }
}
