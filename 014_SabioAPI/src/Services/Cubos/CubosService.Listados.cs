/*
 * Builds two read-only views of cube reports for the current user: the schedule of programmed
 * sends and the catalog of cubes with their saved designs. Both methods first resolve a context,
 * refuse it when it carries a view number, read permission flags, and then query a database
 * context opened for that context's alias. Cube codes are matched to descriptions from CubosAsync
 * without regard to case. Any exception is logged and returned as a generic error on the same
 * output object rather than thrown.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Cubos;
using SabioDbContext;
using System.Linq.Expressions;

namespace SabioAPI.Services.Cubos
{
    public sealed partial class CubosService : ServiceErrorBase, ICubosService
    {
        /// <summary>
        /// Returns one agenda item per parameter row whose code starts with PrefijoEnvio. Design
        /// names and cube codes are filled in from Detcubos where a matching design number exists.
        /// </summary>
        public async Task<CuboEnviosAgendaDTO> ListarEnviosAsync()
        {
            CuboEnviosAgendaDTO salida = new();
            try
            {
                (Contexto? ctx, var error) = await ResolverContextoAsync();
                if (ctx == null)
                {
                    return Fallar(salida, error);
                }

                // Access through a direct link arrives with a view number set, and it is turned
                // away here before any data is read.
                if (ctx.NroVista.HasValue)
                {
                    return Fallar(salida, CreateUnauthorizedError(
                        "La agenda de envíos se ve desde Cubos OLAP en el menú, no desde un acceso directo."));
                }

                salida.PuedeEditar = await PuedeProgramarAsync(ctx.Alias);

                using SabioDbContext.SabioDbContext db = contextFactory.CreateDbContext(ctx.Alias);
                // The StartsWith filter is translated by EF Core into the SQL query, so only send
                // parameters are loaded.
                List<ParametrosModel> seteados = await db.Parametros
                    .AsNoTracking()
                    .Where(p => p.Codigo.StartsWith(PrefijoEnvio))
                    .ToListAsync();

                // Takes the trimmed code after the prefix as the design number; a code made of the
                // prefix followed by 12 yields 12. Numbers that do not parse, and numbers that are
                // zero or negative, are left out of the design lookup.
                List<int> numeros = seteados
                    .Select(f =>
                    {
                        string respete = f.Codigo.Trim();
                        return int.TryParse(respete[PrefijoEnvio.Length..], out int n) ? n : -1;
                    })
                    .Where(n => n > 0)
                    .ToList();

                var disenos = await db.Detcubos
                    .AsNoTracking()
                    .Where(d => numeros.Contains(d.Numero))
                    .Select(d => new { d.Numero, d.Nombre, d.Cubo })
                    .ToListAsync();

                // ToDictionary throws if two cube codes differ only by case; that exception ends
                // in the catch below.
                List<CuboResumenDTO> cubos = await CubosAsync(ctx.Alias);
                Dictionary<string, string> nombresCubo = cubos
                    .ToDictionary(c => c.Codigo, c => c.Descripcion, StringComparer.OrdinalIgnoreCase);

                foreach (ParametrosModel fila in seteados)
                {
                    string respete = fila.Codigo.Trim();
                    // This parse runs again without the greater-than-zero check, so a row with
                    // number 0 is still listed and falls into the missing-design branch.
                    if (!int.TryParse(respete[PrefijoEnvio.Length..], out int numero))
                    {
                        continue;
                    }

                    CuboEnvioDTO envio = LeerEnvio(fila, numero);
                    var desen = disenos.FirstOrDefault(d => d.Numero == numero);
                    // When the design is gone, the cube code is empty and the cube name lookup
                    // falls back to that empty code.
                    string cuboCodigo = desen?.Cubo.Trim() ?? string.Empty;

                    salida.Envios.Add(new CuboEnvioAgendaItemDTO
                    {
                        Diseno = numero,
                        Config = envio.Config,
                        Estado = envio.Estado,
                        NombreDiseno = desen?.Nombre.Trim() ?? $"Diseño N° {numero} (ya no existe)",
                        Cubo = cuboCodigo,
                        NombreCubo = nombresCubo.GetValueOrDefault(cuboCodigo, cuboCodigo)
                    });
                }

                // Sorting uses the server's current culture, so the order of accented names
                // depends on it.
                salida.Envios = salida.Envios.OrderBy(e => e.NombreDiseno, StringComparer.CurrentCultureIgnoreCase).ToList();
                return salida;
            }
            catch (Exception ex)
            {
                Registrar(ex, "agenda de envíos", "listar los envíos programados");
                return Fallar(salida, CreateGenericError(
                    "No se pudo abrir la agenda de envíos. Si vuelve a pasar, avisale al administrador del sistema: el detalle quedó registrado.",
                    ex, MaxFilasPrueba));
            }
        }

        /// <summary>
        /// Lists every design in Detcubos together with the cube list and two permission flags for
        /// the user interface.
        /// </summary>
        public async Task<CubosCatalogoDTO> ObtenerCatalogoAsync()
        {
            CubosCatalogoDTO salida = new();
            try
            {
                (Contexto? ctx, var error) = await ResolverContextoAsync();
                if (ctx == null)
                {
                    return Fallar(salida, error);
                }

                if (ctx.NroVista.HasValue)
                {
                    return Fallar(salida, CreateUnauthorizedError(
                        "El cubo se ve en la opcion del menu, no desde un link directo."));
                }

                salida.PuedeProgramarEnvios = await PuedeProgramarAsync(ctx.Alias);
                salida.PuedeConfigurarCubos = await PuedeConfigurarAsync(ctx.Alias);

                using SabioDbContext.SabioDbContext db = contextFactory.CreateDbContext(ctx.Alias);
                List<CuboResumenDTO> cubos = await CubosAsync(ctx.Alias);
                Dictionary<string, string> nombres = cubos
                    .ToDictionary(c => c.Codigo, c => c.Descripcion, StringComparer.OrdinalIgnoreCase);

                var crudos = await db.Detcubos
                    .AsNoTracking()
                    .Select(d => new { d.Numero, d.Nombre, d.Cubo })
                    .ToListAsync();

                // Designs are ordered by name before mapping, so Disenos comes out already sorted.
                foreach (var fila in crudos.OrderBy(f => f.Nombre, StringComparer.CurrentCultureIgnoreCase))
                {
                    string cuboCodigo = fila.Cubo.Trim();
                    salida.Disenos.Add(new CuboDisenoResumenDTO
                    {
                        Numero = fila.Numero,
                        Nombre = fila.Nombre.Trim(),
                        Cubo = cuboCodigo,
                        NombreCubo = nombres.GetValueOrDefault(cuboCodigo, cuboCodigo)
                    });
                }

                salida.Cubos = cubos;
                return salida;
            }
            catch (Exception ex)
            {
                Registrar(ex, "catálogo de cubos", "listar los cubos y sus diseños");
                return Fallar(salida, CreateGenericError(
                    "No se pudo abrir el catálogo de cubos. Si vuelve a pasar, avisale al administrador del sistema: el detalle quedó registrado.",
                    ex));
            }
        }
    }
}
