/*
 * Builds the list of editable attributes for one article's record from attribute groups. It loads
 * the groups that apply to the article, its category, subcategory or product type, and drops any
 * group whose Marca points to a group described as "NO MOSTRAR". For each remaining group it reads
 * the article's rows in Atributos, or makes a blank in-memory row if there are none. It maps the
 * first row into a DTO and uses every row as a suggestion, then keeps one DTO per group code,
 * ordered by Orden.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Articulos;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

// Otro diseño (fuera del build, ver SabioAPI.csproj): los atributos de la ficha por grupos de atributos.
public partial class ArticulosAbmService : ServiceErrorBase, IArticulosAbmService
{
    /// <summary>
    /// Groups with a subcategory sort first, because the key is 0 when Codsub is set and 1
    /// otherwise, and then by code; this order decides which DTO survives the final one-per-group
    /// pass.
    /// </summary>
    private static async Task<List<ArticuloABMAtributoEdicionDTO>> CargarAtributosAsync(
        SabioDbContext.SabioDbContext db, string codart, short rubro, short subrubro, short tippro)
    {
        // Grupos aplicables: los del artículo, los del rubro, los del subrubro y los generales del tipo
        // de producto.
        var grupos = await db.GruposAtributos
            .AsNoTracking()
            .Where(g => (g.Codart != null && g.Codart == codart)
                || (g.Codsub == null && g.Codrub != null && rubro == g.Codrub)
                || (g.Codsub != null && g.Codsub == subrubro)
                || (g.Codsub == null && g.Codrub == null && g.Codart == null
                    && (g.Tipprod == null || g.Tipprod == -1 || g.Tipprod == tippro)))
            .OrderBy(g => g.Codsub == null ? 1 : 0)
            .ThenBy(g => g.Codigo)
            .Select(g => new { g.Codigo, g.Descri, g.Descri2, g.Marca, g.Rubro, g.Subrub, g.Artprin, g.Usuario, g.Fecha })
            .ToListAsync();

        // With no groups this returns at once and skips the two lookup queries below.
        if (grupos.Count == 0)
        {
            return new List<ArticuloABMAtributoEdicionDTO>();
        }

        // Group codes whose description, upper-cased, is exactly "NO MOSTRAR"; surrounding spaces
        // are not trimmed, so a padded description does not match.
        var noMarca = await db.Atributos_Grupos
            .AsNoTracking()
            .Where(t => t.Descri.ToUpper() == "NO MOSTRAR")
            .Select(t => t.Codigo)
            .ToListAsync();

        // Type number to name, read as TipoDescri through the group's Artprin; a number missing
        // from the table gives no name.
        var tipos = await db.Atributos_Tipos.AsNoTracking().ToDictionaryAsync(t => t.Numero, t => t.Nombre);

        var lista = new List<ArticuloABMAtributoEdicionDTO>();
        foreach (var grupo in grupos)
        {
            if (grupo.Marca.HasValue && noMarca.Contains(grupo.Marca.Value))
            {
                continue;   // el grupo existe pero no se muestra
            }

            // One query per visible group; only the first row, ordered by Orden, supplies the
            // values, but every row feeds Sugerencias.
            var registros = await db.Atributos
                .AsNoTracking()
                .Where(a => a.Codigo == grupo.Codigo && a.Codart == codart)
                .OrderBy(a => a.Orden)
                .ToListAsync();

            // Grupo sin registros del artículo: se arma un registro vacío.
            var reg = registros.Count == 0
                ? new SabioDbContext.AtributosModel
                {
                    Codigo = grupo.Codigo,
                    Codart = codart,
                    Valor1 = ArticuloABMAtributoEdicionDTO.VoidBase,
                    Fecalt = DateTime.Now,
                    Tipo = 0,
                    Orden = 1,
                    Usuario = (short)-1
                }
                : registros[0];

            var obsolmedorn = (grupo.Descri2 ?? string.Empty).Trim();
            var obsolmedornVacia = obsolmedorn.Length == 0;
            // A blank Descri2 forces the Obsolmedorn type, whatever Artprin holds; for example "
            // " trims to "" and takes that type, while "kg" keeps Artprin, or 0 when Artprin is
            // null.
            var tipo = obsolmedornVacia ? (int)AtributoEdicionTipo.Obsolmedorn : grupo.Artprin ?? 0;
            if (obsolmedornVacia &&
                (string.IsNullOrWhiteSpace(reg.Valor1) || reg.Valor1 == ArticuloABMAtributoEdicionDTO.VoidBase))
            {
                // This only changes the in-memory row read with AsNoTracking, so the default value
                // reaches the DTO but is not saved here.
                reg.Valor1 = ArticuloABMAtributoEdicionDTO.ObsolmedornPorDefecto;
            }

            var obs = ArticuloABMAtributoEdicionDTO.ComponerObsolmedorn(obsolmedorn, reg.Valor1);

            // Obsolmedorn entries get Numero 0, Unidad is filled only for the Unidad type, and
            // Orden falls back to the group code when the row has none.
            lista.Add(new ArticuloABMAtributoEdicionDTO
            {
                Numero = tipo == (int)AtributoEdicionTipo.Obsolmedorn ? 0 : reg.Numero,
                CodigoGrupo = grupo.Codigo,
                NombreAtributo = grupo.Descri ?? string.Empty,
                Descri2 = grupo.Descri2 ?? string.Empty,
                Valor = obs,
                Fecha = reg.Fecha,
                Orden = reg.Orden ?? grupo.Codigo,
                Tipo = tipo,
                Unidad = tipo == (int)AtributoEdicionTipo.Unidad ? reg.Unidad.GetValueOrDefault() : null,
                Usuario = reg.Usuario.GetValueOrDefault(),
                Obsolmedornes = tipo == (int)AtributoEdicionTipo.Obsolmedorn ? tipo : null,
                ObsolmedornGrupo = grupo.Descri2 ?? string.Empty,
                Sugerencias = SugerenciasDeTexto(registros.Select(a => (a.Valor1 ?? string.Empty).Trim()),
                    new(), AtributoEtiquetas.EsMultiple(obsolmedorn)),
                Rubro = grupo.Rubro ?? 0,
                Subrub = grupo.Subrub,
                Tipo12 = grupo.Artprin == (int)ArticuloABMAtributoArtprin.TipoEspecial12,
                Tipo14 = grupo.Artprin == (int)ArticuloABMAtributoArtprin.TipoEspecial14,
                TipoDescri = tipos.GetValueOrDefault(grupo.Artprin ?? 0)
            });
        }

        // Un solo atributo por grupo.
        return lista.GroupBy(a => a.CodigoGrupo).Select(g => g.First()).OrderBy(a => a.Orden).ToList();
    }
}
