using System;
using System.Linq;
using System.Threading.Tasks;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Catalogo;

namespace SabioAPI.Services;

public partial class ArticulosService : ServiceErrorBase, IArticulosService
{
    #region CatálogoPublico

    /// <summary>
    /// Búsqueda del artículo por código en el catálogo público, sobre el mismo catálogo de
    /// códigos que pagina <see cref="ObtenerCatalogo"/> (<see cref="QueryCatalogo"/>: una sola
    /// fuente compartida con el catálogo paginado). Devuelve el artículo con sus códigos
    /// poblados y cuál fue el criterio que lo encontró, o <c>null</c> si no existe
    /// ninguna coincidencia.
    /// <paramref name="incluirCodigosPack"/> — mismo opt-in que la paginación de códigos
    /// (<see cref="ObtenerCatalogo"/>).
    /// </summary>
    public async Task<ArticuloCatalogoMatchDTO?> ObtenerArticuloPorCodigoAsync(string codigo, bool incluirCodigosPack = false)
    {
        // The tenant alias claim selects the database; without an authenticated alias nothing is
        // looked up and null is returned.
        string? host = _contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
        if (string.IsNullOrEmpty(host) || string.IsNullOrWhiteSpace(codigo))
        {
            return null;
        }

        string codigoNormalizado = NormalizarCodigoParaComparacion(codigo);
        using var db = _sabioDbContextFactory.CreateDbContext(host);
        // Reuses the paged catalogue query so lookup and listing see the same set of codes;
        // package codes count only when incluirCodigosPack is true.
        var query = FiltrarCatalogoPorCodigo(QueryCatalogo(db, null), db, codigoNormalizado, matchArticuloSimple: false, incluirCodigosPack);

        // Se trae solo la primera fila que coincide y el criterio se clasifica sobre ella.
        var query2 = query.Select(x => new { x.Codart, x.Codbar, x.Codabr, x.Descri });

        var found = await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.FirstOrDefaultAsync(query2);
        if (found is null)
        {
            return null;
        }

        // Default label; it stays only when the input equals the article code.
        string nombreCriterio = "Código artículo";
        // The match type is worked out in memory on the one row returned, comparing against the
        // raw input rather than the normalized one, so a code that matched only after
        // normalization falls through to the package-code label.
        if (string.Equals(found.Codbar, codigo, StringComparison.OrdinalIgnoreCase))
        {
            nombreCriterio = "Código de barras";
        }
        else if (string.Equals(found.Codabr, codigo, StringComparison.OrdinalIgnoreCase))
        {
            nombreCriterio = "Código abreviado";
        }
        else if (!string.Equals(found.Codart, codigo, StringComparison.OrdinalIgnoreCase))
        {
            // No es código propio del artículo, es uno de sus códigos de paquete.
            nombreCriterio = "Código empaquetado";
        }

        return new ArticuloCatalogoMatchDTO
        {
            Codart = found.Codart,
            Descri = found.Descri,
            Codbar = found.Codbar,
            Codabr = found.Codabr,
            MetodoBusqueda = nombreCriterio
        };
    }

    #endregion
}
