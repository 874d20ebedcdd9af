/*
 * Lists curated supplier price imports with three queries: headers outside system 1 whose
 * description starts with MarcaCurada, their detail rows, then the field rows of those details,
 * all joined in memory. A header becomes a Curada only if its Tabla "1" detail has a CODIGO key
 * field and a PRECIO field, and ProveedorDe yields a non-empty supplier.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Importaciones: listas de precio de proveedor declaradas en [Importaciones] de la base.
/// </summary>
public sealed partial class ImportacionesListaService : ServiceErrorBase
{
    /// <summary>
    /// Curadas: <c>Descri</c> con marca "Precio Compra: Columna ..." (fuera del Sistema 1), detalle
    /// "Tabla=1" con campo "PRECIO" y campo "CODIGO" con "Espk = 1" (clave del cruce), y proveedor
    /// reconocido por nombre o descripción.
    /// </summary>
    private static async Task<List<Curada>> ListarCuradasAsync(SabioDbContext.SabioDbContext db, CancellationToken cancellationToken = default)
    {
        var imp = await db.Importaciones.AsNoTracking()
            .Where(i => i.Sistema != 1 && i.Descri.StartsWith(MarcaCurada))
            .OrderBy(i => i.Numero)
            .Select(i => new { i.Numero, Nombre = i.Nombre, Descri = i.Descri })
            .ToListAsync(cancellationToken);
        // Returning early skips both dependent queries when no header matches.
        if (imp.Count == 0) return [];

        var ids = imp.Select(i => i.Numero).ToList();
        var det = await db.Detimportaciones.AsNoTracking()
            .Where(d => ids.Contains(d.Numimp))
            .Select(d => new { d.Numero, d.Numimp, d.Tabla, d.Accion })
            .ToListAsync(cancellationToken);
        var detIds = det.Select(d => d.Numero).ToList();
        var ci = await db.Camposimp.AsNoTracking()
            .Where(c => detIds.Contains(c.Detimp))
            .Select(c => new { c.Detimp, c.Campo, c.Campdb, c.Espk })
            .ToListAsync(cancellationToken);

        var curadas = new List<Curada>();
        foreach (var n in imp)
        {
            // Only the first Tabla "1" detail of each header is checked; later ones are ignored
            // even if they hold the required fields.
            var d1 = det.FirstOrDefault(d => d.Numimp == n.Numero && d.Tabla == "1");
            if (d1 is null) continue;
            var campos = ci.Where(c => c.Detimp == d1.Numero).ToList();
            // Names are trimmed and compared ignoring case, so " codigo " matches; a null Campo
            // counts as empty and never matches.
            bool tieneClave = campos.Any(c => c.Espk == 1
                && string.Equals((c.Campo ?? "").Trim(), "CODIGO", StringComparison.OrdinalIgnoreCase));
            var precio = campos.FirstOrDefault(c =>
                string.Equals((c.Campo ?? "").Trim(), "PRECIO", StringComparison.OrdinalIgnoreCase));
            var proveedor = ProveedorDe(n.Nombre, n.Descri);
            if (!tieneClave || precio is null || proveedor.Length == 0) continue;

            // The price column name is stored trimmed and upper-cased, and the cross-reference is
            // parsed from the same description.
            curadas.Add(new Curada(n.Numero, proveedor,
                (precio.Campdb ?? "").Trim().ToUpperInvariant(),
                LeerCruce(n.Descri)));
        }
        return curadas;
    }
}
