/*
 * Builds the lists of choices offered as filters for movement statistics, read from the database
 * picked by the caller's "Alias" claim. One context opened for that alias supplies a parameter
 * flag and a series of lookup tables. Each table is projected to a small anonymous shape in the
 * query, and CrearOpcion turns the rows into options in memory, so label formatting and trimming
 * never become part of the SQL. Any failure is logged and turned into a result with Success set to
 * false.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using SabioAPI.Helpers;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Estadisticas;
using QuataTia.DTOs.Estadisticas.Mov;

namespace SabioAPI.Services
{
    public partial class EstadisticasMovService : ServiceErrorBase, IEstadisticasMovService
    {
        /// <summary>
        /// Each query is awaited before the next one starts on the same context, because EF Core
        /// does not allow concurrent operations on one context; running them in parallel would need
        /// separate contexts.
        /// </summary>
        public async Task<EstadisticasMovOpcionesDTO> ObtenerOpcionesAsync()
        {
            // Uses the first claim of type "Alias" and lowercases it. A missing HttpContext, user
            // or claim leaves alias null.
            var alias = _contextAccessor.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

            // Without an alias the method returns before opening any database and logs nothing.
            if (string.IsNullOrEmpty(alias))
                return new EstadisticasMovOpcionesDTO { Success = false };

            try
            {
                // The context is tied to this call and is disposed when the try block ends,
                // including when a query throws.
                using var dbContext = _sabioDbContextFactory.CreateDbContext(alias);

                // Reads Boole1 from the first parameter row coded CONTAPRESU. If there is no such
                // row, or its value is null, ContaPresu becomes false.
                var contaPresu = await dbContext.Parametros
                    .AsNoTracking()
                    .Where(p => p.Codigo == "CONTAPRESU")
                    .Select(p => p.Boole1)
                    .FirstOrDefaultAsync();

                var resultado = new EstadisticasMovOpcionesDTO { Success = true, ContaPresu = contaPresu ?? false };

                // Voucher types and vouchers are the only lists sorted, by Numero and Codigo. The
                // other tables have no OrderBy, so their order is whatever the database returns.
                resultado.TiposComprobante = (await dbContext.Tipocom.AsNoTracking()
                    .OrderBy(t => t.Numero)
                    .Select(t => new { t.Numero, t.Nombre })
                    .ToListAsync())
                    .Select(t => CrearOpcion(t.Numero, t.Nombre))
                    .ToList();

                // The trimmed code is both the value and the start of the label. For example,
                // Codigo "FA " with Descri "Factura A " gives the value "FA" and the label "FA —
                // Factura A". A null Descri leaves the label ending in "— ".
                resultado.Comprobantes = (await dbContext.Comprobantes.AsNoTracking()
                    .OrderBy(c => c.Codigo)
                    .Select(c => new { c.Codigo, c.Descri })
                    .ToListAsync())
                    .Select(c => CrearOpcion(
                        c.Codigo.Trim(),
                        $"{c.Codigo.Trim()} — {c.Descri?.Trim()}"))
                    .ToList();

                resultado.Rubros = (await dbContext.Rubros_Art.AsNoTracking()
                    .Select(x => new { x.Numero, x.Nombre })
                    .ToListAsync())
                    .Select(x => CrearOpcion(x.Numero, x.Nombre))
                    .ToList();

                resultado.SubRubros = (await dbContext.Subrubros_Art.AsNoTracking()
                    .Select(x => new { x.Numero, x.Nombre })
                    .ToListAsync())
                    .Select(x => CrearOpcion(x.Numero, x.Nombre))
                    .ToList();

                resultado.Categorias = (await dbContext.Categorias.AsNoTracking()
                    .Select(x => new { x.Numero, x.Nombre })
                    .ToListAsync())
                    .Select(x => CrearOpcion(x.Numero, x.Nombre))
                    .ToList();

                resultado.Marcas = (await dbContext.Marca.AsNoTracking()
                    .Select(x => new { x.Numero, x.Nombre })
                    .ToListAsync())
                    .Select(x => CrearOpcion(x.Numero, x.Nombre))
                    .ToList();

                resultado.Modelos = (await dbContext.Modelo.AsNoTracking()
                    .Select(x => new { x.Numero, x.Nombre })
                    .ToListAsync())
                    .Select(x => CrearOpcion(x.Numero, x.Nombre))
                    .ToList();

                resultado.CentrosCosto = (await dbContext.Centros_Costo.AsNoTracking()
                    .Select(x => new { x.Numero, x.Nombre })
                    .ToListAsync())
                    .Select(x => CrearOpcion(x.Numero, x.Nombre))
                    .ToList();

                resultado.UnidadesNegocio = (await dbContext.Unidadnegocio.AsNoTracking()
                    .Select(x => new { x.Numero, x.Nombre })
                    .ToListAsync())
                    .Select(x => CrearOpcion(x.Numero, x.Nombre))
                    .ToList();

                // When Codpos is blank, the label is Nombre untrimmed. Otherwise both parts are
                // trimmed: Nombre "Rosario " with Codpos " 2000" gives "Rosario (2000)".
                resultado.Localidades = (await dbContext.Localidades.AsNoTracking()
                    .Select(x => new { x.Numero, x.Nombre, x.Codpos })
                    .ToListAsync())
                    .Select(x => CrearOpcion(
                        x.Numero,
                        string.IsNullOrWhiteSpace(x.Codpos) ? x.Nombre : $"{x.Nombre?.Trim()} ({x.Codpos.Trim()})"))
                    .ToList();

                resultado.TiposMovimiento = (await dbContext.Tipomov.AsNoTracking()
                    .Select(x => new { x.Numero, x.Nombre })
                    .ToListAsync())
                    .Select(x => CrearOpcion(x.Numero, x.Nombre))
                    .ToList();

                resultado.Depositos = (await dbContext.Depositos.AsNoTracking()
                    .Select(x => new { x.Numero, x.Nombre })
                    .ToListAsync())
                    .Select(x => CrearOpcion(x.Numero, x.Nombre))
                    .ToList();

                resultado.Actividades = (await dbContext.Actividades.AsNoTracking()
                    .Select(x => new { x.Numero, x.Nombre })
                    .ToListAsync())
                    .Select(x => CrearOpcion(x.Numero, x.Nombre))
                    .ToList();

                // Deshab != true keeps sellers whose flag is false or null, and drops only those
                // explicitly marked true.
                resultado.Vendedores = (await dbContext.Vendedores.AsNoTracking()
                    .Where(v => v.Deshab != true)
                    .Select(x => new { x.Numero, x.Nombre })
                    .ToListAsync())
                    .Select(x => CrearOpcion(x.Numero, x.Nombre))
                    .ToList();

                resultado.Zonas = (await dbContext.Zonas.AsNoTracking()
                    .Select(x => new { x.Numero, x.Nombre })
                    .ToListAsync())
                    .Select(x => CrearOpcion(x.Numero, x.Nombre))
                    .ToList();

                resultado.TiposProducto = (await dbContext.Tipo_Producto.AsNoTracking()
                    .Select(x => new { x.Numero, x.Nombre })
                    .ToListAsync())
                    .Select(x => CrearOpcion(x.Numero, x.Nombre))
                    .ToList();

                resultado.Provincias = (await dbContext.Provincias.AsNoTracking()
                    .Select(x => new { x.Numero, x.Nombre })
                    .ToListAsync())
                    .Select(x => CrearOpcion(x.Numero, x.Nombre))
                    .ToList();

                resultado.Cajas = (await dbContext.Cajas.AsNoTracking()
                    .Select(x => new { x.Numero, x.Nombre })
                    .ToListAsync())
                    .Select(x => CrearOpcion(x.Numero, x.Nombre))
                    .ToList();

                // Only the TopeTurnos rows with the highest Nromov are loaded, newest first. The
                // label joins the turn number, the cash box and the opening date as dd/MM/yyyy.
                // The time is added as hours and minutes only when Horape has a value.
                resultado.Turnos = (await dbContext.Movcajas.AsNoTracking()
                    .OrderByDescending(m => m.Nromov)
                    .Take(TopeTurnos)
                    .Select(m => new { m.Nromov, m.Nrocaj, m.Fecape, m.Horape })
                    .ToListAsync())
                    .Select(m => CrearOpcion(
                        m.Nromov,
                        $"Turno {m.Nromov} — caja {m.Nrocaj} — {m.Fecape:dd/MM/yyyy}{(m.Horape.HasValue ? $" {m.Horape.Value:hh\\:mm}" : string.Empty)}"))
                    .ToList();

                resultado.Sucursales = (await dbContext.Sucursales.AsNoTracking()
                    .Select(x => new { x.Numero, x.Nombre })
                    .ToListAsync())
                    .Select(x => CrearOpcion(x.Numero, x.Nombre))
                    .ToList();

                return resultado;
            }
            catch (Exception ex)
            {
                // Any exception from the queries or the mapping ends here. The lists already
                // filled are discarded, and the caller sees only Success = false.
                MyLogger.logger.Error(ex, "EstadisticasMovService.ObtenerOpcionesAsync");
                return new EstadisticasMovOpcionesDTO { Success = false };
            }
        }
    }
}
