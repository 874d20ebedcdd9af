/*
 * Checks a publish request for the store, tests whether each chosen article's grouped product can
 * be built, and then uploads the remaining codes one by one in the background. Codes that fail the
 * build check are listed in Fallidos and are dropped before the upload starts. The upload does not
 * run as part of the request. Its start, per-code progress and end go through actividad, and a new
 * upload is refused when EmpezarTrabajo returns false.
 */
using System.Text.Json;
using SabioAPI.Services;
using QuataTia.DTOs.Tiendanube;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;

namespace SabioAPI.Services.Tiendanube
{
    public sealed partial class TiendanubeCatalogoService : TiendanubeServicioBase, ITiendanubeCatalogoService
    {
        /// <summary>Publica artículos, de a uno, en un hilo propio.</summary>
        public async Task<TiendanubeResultadoDTO> PublicarAsync(TiendanubePublicarRequestDTO pedido, CancellationToken ct = default)
        {
            var (alias, conexion, error) = await TiendaAsync(ct);
            var resultado = new TiendanubeResultadoDTO();
            if (error != null) return Fallar(resultado, error);

            // Trimming, dropping blanks and removing duplicates without regard to case turns ["
            // A1", "a1", ""] into ["A1"], keeping the first spelling.
            var codigos = pedido.Codigos
                .Select(c => c.Trim())
                .Where(c => c.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (codigos.Count == 0) return Fallar(resultado, ServiceErrorBase.CreateParameterError("Elegí al menos un artículo."));
            if (codigos.Count > TopePublicar) return Fallar(resultado, ServiceErrorBase.CreateParameterError($"Se publican hasta {TopePublicar} artículos por vez."));

            var visibilidad = Visibilidad(pedido.Visibilidad);

            await using (var bd = dbFactory.CreateDbContext(alias))
            {
                var reglas = await Conexiones.LeerReglasAsync(alias, ct);
                var armado = await ArmarAsync(alias, bd, reglas, mapa.Leer(alias), ct);

                // Los artículos llegan agrupados: cada sugerencia es un producto de la tienda con sus variantes.
                foreach (var sugerencia in codigos.Where(c => armado.DelArticulo(c) != null).Select(c => armado.DelArticulo(c)!).Distinct().ToList())
                {
                    var (falta, _) = await ArmarProductoAsync(alias, bd, null, sugerencia.Nombre, sugerencia.Propiedades, sugerencia.Articulos, ct);
                    if (falta == null) continue;

                    resultado.Fallidos.Add($"{sugerencia.Nombre}: {falta}");
                    // Every variant code of the failed product is removed, not just the requested
                    // one, so the background loop skips the whole product. Codes for which
                    // DelArticulo returns null are never checked and stay in the list.
                    codigos.RemoveAll(c => sugerencia.Articulos.Any(v => string.Equals(v.Codigo, c, StringComparison.OrdinalIgnoreCase)));
                }
            }

            // Only up to three failure reasons are put into the error text.
            if (codigos.Count == 0)
                return Fallar(resultado, ServiceErrorBase.CreateParameterError("No se subió nada a la tienda. " + string.Join(" ", resultado.Fallidos.Take(3)) + " Abrí las variantes del producto, completá lo que falta y probá de nuevo."));

            // One code "A1" gives "Subiendo A1 a Tiendanube", while three codes give "Subiendo 3
            // artículos a Tiendanube".
            var titulo = codigos.Count == 1 ? $"Subiendo {codigos[0]} a Tiendanube" : $"Subiendo {codigos.Count} artículos a Tiendanube";
            if (!actividad.EmpezarTrabajo(alias, titulo, codigos.Count)) return Fallar(resultado, ServiceErrorBase.CreateParameterError("Ya se están subiendo artículos a la tienda: esperá a que termine."));

            // The upload is not awaited and ignores ct, so the response returns at once and
            // progress is reported only through actividad.
            _ = Task.Run(async () =>
            {
                // hechos counts successes and failures alike, so progress ends at codigos.Count.
                var hechos = 0;
                var fallas = new List<string>();
                foreach (var codigo in codigos)
                {
                    try
                    {
                        // The build data is read again for each code rather than reusing the one
                        // built above.
                        var armado = await LeerArmadoAsync(alias);
                        var productoId = await PublicarAsync(alias, codigo, armado, visibilidad);
                        actividad.AvanzarTrabajo(alias, ++hechos);
                    }
                    catch (Exception e) { fallas.Add($"{codigo}: {Mensaje(e)}"); actividad.AvanzarTrabajo(alias, ++hechos); }
                }
                // The closing message lists at most three failures, and the last argument marks
                // the job as failed when any code failed.
                actividad.TerminarTrabajo(alias, fallas.Count == 0 ? $"{titulo}: listo." : $"{titulo}: no se subieron {fallas.Count}. " + string.Join(" ", fallas.Take(3)), fallas.Count > 0);
            });

            // The reply only holds build-check failures, because the outcome of the background
            // upload is not known yet.
            resultado.Mensaje = $"{titulo}: el avance se ve acá y en Actividad." + (resultado.Fallidos.Count > 0 ? " No se subieron: " + string.Join(" ", resultado.Fallidos.Take(3)) : string.Empty);
            return resultado;
        }
    }
}
