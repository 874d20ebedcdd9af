/*
 * Loads and saves the editing data for one item (artículo). Every method opens its own database
 * context from `_dbFactory`, using the alias from `TryGetAlias`. Reads use `AsNoTracking`.
 * `SaveAsync` loads a tracked entity and writes the item, its attributes and its applications
 * inside one transaction. Each method catches every exception, logs it and returns an empty list,
 * null or `(false, message)` instead of throwing, so callers must check the result.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Articulos;
using SabioDbContext;
using System.Linq.Expressions;
using System.Security.Claims;

namespace SabioAPI.Services.Domain
{
    public partial class ArticulosAbmService : ServiceErrorBase, IArticulosAbmService
    {

        public async Task<List<ArticuloABMAplicacionEdicionDTO>> CargarAplicacionesAsync(string codart)
        {
            try
            {
                using var db = _dbFactory.CreateDbContext(TryGetAlias());

                // Each SGA row matching the item code and the fixed `TipoAtri` and `Destino`
                // values becomes one application row in the result.
                var aplicaciones = await db.Articulos_Atributos_SGA
                    .AsNoTracking()
                    .Where(a => a.Codigo == codart && a.TipoAtri == 1 && a.Destino == 19)
                    .ToListAsync();

                if (aplicaciones.Count == 0)
                    return new List<ArticuloABMAplicacionEdicionDTO>();

                // Duplicate codes are dropped so the `Contains` below is sent as a single set
                // filter on the CLI table.
                var codApps = aplicaciones.Select(a => a.CodAtri).Distinct().ToList();

                var appConcretas = await db.Articulos_Atributos_CLI
                    .AsNoTracking()
                    .Where(a => codApps.Contains(a.Codigo_Atri))
                    .Select(a => new { a.Codigo_Atri, a.Codigo, a.Descripcion })
                    .ToListAsync();

                // An application code that has no CLI row is missing from this set, so it gets
                // `TieneArticuloAlternativo` false and a null `Descripcion`.
                var aplicacionesConArticulos = appConcretas.Select(a => a.Codigo_Atri).ToHashSet();

                return aplicaciones.Select(a =>
                {
                    // If several CLI rows share the code, the first one in list order is used. For
                    // example, `Codigo` "A1" with `Descripcion` "Freno" gives "A1 Freno".
                    var appDescripcion = appConcretas
                        .Where(x => x.Codigo_Atri == a.CodAtri)
                        .Select(x => x.Codigo + " " + x.Descripcion)
                        .FirstOrDefault();

                    return new ArticuloABMAplicacionEdicionDTO
                    {
                        Id = a.Id,
                        CodigoArticulo = a.Codigo,
                        CodAtributo = a.CodAtri.ToString(),
                        Descripcion = appDescripcion,
                        TieneArticuloAlternativo = aplicacionesConArticulos.Contains(a.CodAtri),
                        ModeloActual = a.ModeloActual == true,
                        ModeloOrigen = a.ModeloOrigen == true,
                        Eliminado = false,
                    };
                }).ToList();
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ArticulosAbmService.CargarAplicacionesAsync");
                // A failure looks the same to the caller as an item with no applications.
                return new List<ArticuloABMAplicacionEdicionDTO>();
            }
        }

        public async Task<List<ArticuloABMAtributoEdicionDTO>> CargarAtributosAsync(short rubro, short subrubro, short tippro, string codart)
        {
            try
            {
                using var db = _dbFactory.CreateDbContext(TryGetAlias());

                // These are the attribute codes assigned to the product type itself; rows with
                // `Codigo_Atri` -1 are left out here and only read as a flag below.
                var atributosTipoPro = await db.Tipos_Atributos
                    .AsNoTracking()
                    .Where(t => t.Codigo == tippro && t.Codigo_Atri != -1)
                    .Select(t => t.Codigo_Atri)
                    .ToListAsync();

                // These are the attribute codes assigned to the rubro/subrubro pair with no
                // specific product type, meaning `Codigo` is 0 or null.
                var atributosConExcluido = await db.Tipos_Atributos
                    .AsNoTracking()
                    .Where(t => t.Rubro == rubro && t.Subrubro == subrubro && (t.Codigo == 0 || t.Codigo == null))
                    .Select(t => t.Codigo_Atri)
                    .ToListAsync();

                // True when the product type has a `Codigo_Atri` -1 row. The filter below then
                // treats the rubro list as an exclusion list.
                var atributosExcluidos = await db.Tipos_Atributos
                    .AsNoTracking()
                    .Where(t => t.Codigo == tippro && t.Codigo_Atri == -1)
                    .Select(t => true)
                    .AnyAsync();

                // A second row with the same `Codigo_Atri` for this item makes `ToDictionaryAsync`
                // throw, and the catch then returns an empty list.
                var atributosActuales = await db.Atributos_Articulos
                    .AsNoTracking()
                    .Where(a => a.Codigo == codart)
                    .ToDictionaryAsync(a => a.Codigo_Atri, a => a);

                // Options are loaded for every attribute, not only the filtered ones, and looked
                // up by attribute code below.
                var opcionesPorAtributo = await db.Atributos_Opciones
                    .AsNoTracking()
                    .GroupBy(o => o.Codigo_Atri)
                    .ToDictionaryAsync(g => g.Key, g => g.Select(o => new opc { Codigo = o.Codigo, Descri = o.Descri }).ToList());

                var atributosDb = await db.Atributos
                    .AsNoTracking()
                    .ToListAsync();

                var filtrados = new List<AtributosModel>();

                // Checked in order, first match wins. Product-type codes {5,7} give only 5 and 7.
                // With none, a -1 flag and rubro list {3} give all but 3. Without the flag, {3}
                // gives only 3. With all empty, every attribute is kept.
                if (atributosTipoPro.Count > 0)
                    filtrados = atributosDb.Where(a => atributosTipoPro.Contains(a.Codigo)).ToList();
                else if (atributosExcluidos)
                    filtrados = atributosDb.Where(a => !atributosConExcluido.Contains(a.Codigo)).ToList();
                else if (atributosConExcluido.Count > 0)
                    filtrados = atributosDb.Where(a => atributosConExcluido.Contains(a.Codigo)).ToList();
                else
                    filtrados = atributosDb.ToList();

                // The lambda captures this counter and raises it only for `AutoIncremento`
                // attributes, taken in `Renglon_Web` order. For flags true, false, true the
                // `CodRenglon` values come out "1", null, "2".
                var contadorRenglon = 0;

                var resultado = filtrados
                    .OrderBy(a => a.Renglon_Web)
                    .Select((a, i) =>
                    {
                        var tieneValorActual = atributosActuales.TryGetValue(a.Codigo, out var actual);
                        var tieneOpciones = opcionesPorAtributo.TryGetValue(a.Codigo, out var opciones);

                        contadorRenglon = a.AutoIncremento == true ? ++contadorRenglon : contadorRenglon;
                        var codRenglon = contadorRenglon.ToString();

                        return new ArticuloABMAtributoEdicionDTO
                        {
                            CodAtri = a.Codigo,
                            Descripcion = a.Descripcion,
                            Obligatorio = a.Obligatorio == true,
                            TipoInput = a.TipoImput,
                            Decimales = a.Cantidad_Decimales,
                            Opciones = tieneOpciones ? opciones! : new List<opc>(),
                            ValorActual = a.TipoImput == 3 && tieneValorActual ? actual!.Valor : null,
                            CodValorActual = a.TipoImput != 3 && tieneValorActual && int.TryParse(actual!.Valor, out var cod) ? cod : null,
                            TieneValor = tieneValorActual,
                            CodRenglon = a.AutoIncremento == true ? codRenglon : null,
                            TipoGrupo = false,
                            Eliminado = false,
                        };
                    })
                    .ToList();

                return resultado;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ArticulosAbmService.CargarAtributosAsync");
                return new List<ArticuloABMAtributoEdicionDTO>();
            }
        }

        public async Task<(bool, string?)> SaveAsync(ArticuloABMModificacionDTO dto, int userId, List<Claim> roles)
        {
            try
            {
                // Unlike the read methods, this context also receives the user id and roles.
                using var db = _dbFactory.CreateDbContext(TryGetAlias(), userId, roles);

                // A failure before `CommitAsync` leaves the transaction uncommitted when it is
                // disposed, so none of the item, attribute or application changes persist.
                await using var transaction = await db.Database.BeginTransactionAsync();

                // The entity is tracked, so the changes that `ApplyToModel` makes to it are
                // written by `SaveChangesAsync`. A null `dto.Articulo` throws here, and the catch
                // turns that into `(false, message)`.
                var articulo = await db.Articulos.FirstOrDefaultAsync(a => a.Codigo == dto.Articulo!.Codigo);
                if (articulo == null)
                {
                    await transaction.RollbackAsync();
                    return (false, $"Artículo {dto.Articulo!.Codigo} no existe");
                }

                // `FechaModificacion` is stamped with today's date, without a time part, only when
                // the mapper reports a change.
                var cambioLogico = ArticuloMapper.ApplyToModel(dto.Articulo!, articulo);
                if (cambioLogico)
                    articulo.FechaModificacion = DateTime.Today;

                // Both helpers share this context. Their changes stay pending until the single
                // `SaveChangesAsync` below, which must come before the commit.
                await ProcesarAtributosAsync(db, dto, articulo);
                await ProcesarAplicacionesAsync(db, dto, articulo);
                await db.SaveChangesAsync();
                await transaction.CommitAsync();

                return (true, null);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ArticulosAbmService.CargarAplicacionesAsync");
                return (false, ex.Message);
            }
        }

        public async Task<List<ArticulosModel>> GetArticulosAsync(int take)
        {
            // `take` is adjusted by reference before the query. No ordering is applied, so which
            // rows are returned is not fixed.
            takeLimits(ref take);
            try
            {
                using var db = _dbFactory.CreateDbContext(TryGetAlias());

                return await db.Articulos.AsNoTracking().Take(take).ToListAsync();
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ArticulosAbmService.BuscarAsync");
                return new List<ArticulosModel>();
            }
        }

        public async Task<ArticulosModel?> GetArticuloAsync(string codigo)
        {
            try
            {
                using var db = _dbFactory.CreateDbContext(TryGetAlias());

                // Null is returned both when no item has this code and when the query fails.
                var articulo = await db.Articulos.AsNoTracking().FirstOrDefaultAsync(a => a.Codigo == codigo);
                
                return articulo;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ArticulosAbmService.BuscarAsync");
                return null;
            }
        }
    }
}
