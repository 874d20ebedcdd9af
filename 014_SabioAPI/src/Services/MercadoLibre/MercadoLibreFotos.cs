using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.MercadoLibre;

/// <summary>
/// Las fotos de los artículos del ERP que se pueden llevar a Mercado Libre.
/// </summary>
public static class MercadoLibreFotos
{
    /// <summary>Cuántas fotos con imagen tiene cada artículo, por código sin relleno.</summary>
    public static async Task<Dictionary<string, int>> ContarAsync(SabioDbContext.SabioDbContext db, List<string> codigos, CancellationToken ct)
        => (await db.Img_Art.AsNoTracking()
                .Join(db.Imagenes.AsNoTracking(), ia => ia.Imagen, i => i.Numero, (ia, i) => new { ia.Codart, i.Imagen })
                .Where(x => codigos.Contains(x.Codart) && x.Imagen != null)
                .Select(x => x.Codart).ToListAsync(ct))
            .GroupBy(c => c.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
}
