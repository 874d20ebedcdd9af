/*
 * Keeps and simulates prices for Mercado Libre listings linked to articles, and runs bulk listing
 * actions. MantenerAsync turns prices already set on linked listings into a stored markup over the
 * pre-surcharge cost in Articulos_Meli rows. SimularPreciosAsync resolves each requested listing
 * to its article code, computes all costs in one batch and passes each to SimularAsync, which
 * queries fee tariffs to derive price, charge, what is left and margin. AccionAsync changes status
 * or resends articles one listing at a time, refreshes the cached account map after each change,
 * then logs an activity entry. The public methods report errors through Fallar on the returned
 * DTO, while MantenerAsync lets exceptions propagate.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Text.Unicode;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.MercadoLibre;
using SabioDbContext;

namespace SabioAPI.Services.MercadoLibre
{
    public sealed partial class MercadoLibrePublicacionesService : ServiceErrorBase, IMercadoLibrePublicacionesService
    {
        /// <summary>
        /// Shared serializer options with the web defaults: camelCase names and case-insensitive
        /// property matching.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

        private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");

        private static readonly short[] PerfilesDeVenta = [1, 4];

        /// <summary>
        /// Spanish filler words; the ordinal comparer is case-sensitive, so "De" does not match
        /// "de".
        /// </summary>
        private static readonly HashSet<string> Relleno = new(StringComparer.Ordinal)
            { "de", "la", "el", "los", "las", "con", "para", "por", "en", "y", "un", "una", "del", "al", "sin" };

        /// <summary>
        /// Guarda, para cada precio fijado en una publicación vinculada a un artículo, el margen que ese precio deja
        /// sobre el costo antes del recargo.
        /// </summary>
        /// <returns>Cuántos se fijaron y cuántos quedaron afuera, o null si el precio no lo manda esta empresa.</returns>
        private async Task<(int Fijados, int Afuera)?> MantenerAsync(string alias, List<MercadoLibrePrecioMasivoDTO> precios, CancellationToken ct)
        {
            var (api, conexion) = await conexiones.ApiAsync(alias, ct);
            var reglas = MercadoLibreVinculos.Reglas(await conexiones.LeerReglasAsync(alias, ct));

            // Sin el precio en manos no hay nada que guardar.
            if (reglas.Manda != MercadoLibreManda.SoloStockYPrecio) return null;

            var cuenta = mapa.Leer(alias, conexion.VendedorId);
            var db = dbFactory.CreateDbContext(alias);
            try
            {
                var vinculos = await MercadoLibreVinculos.ResolverAsync(db, cuenta, ct);
                // PorItem maps an item id to a tuple whose first element is the article code; an
                // unlinked id yields the default tuple with a null code and is dropped here.
                var conArticulo = precios.Select(p => (p, codart: vinculos.PorItem.GetValueOrDefault(p.Id).Item1)).Where(x => x.codart is not null).ToList();
                var codigos = conArticulo.Select(x => x.codart!).Distinct().ToList();
                // Distinct codes mean each article's cost is computed once; with no codes the
                // calculation is skipped and an empty collection is used.
                var publicables = codigos.Count == 0 ? [] : await calculo.CalcularAsync(db, reglas, codigos, ct, desglose: true);

                // Existing rows are loaded in one query; new rows are also appended to movidos so
                // a later price for the same code in this batch finds that row instead of adding a
                // duplicate.
                var movidos = await db.Articulos_Meli.Where(m => codigos.Contains(m.Codart)).ToListAsync(ct);
                var fijados = 0;
                foreach (var (p, codart) in conArticulo)
                {
                    var costo = publicables.GetValueOrDefault(codart!)?.Desglose?.AntesDelRecargo;
                    // A missing or non-positive cost is skipped because the markup divides by it;
                    // these cases count toward Afuera.
                    if (costo is null or <= 0m) continue;

                    var multiview = movidos.FirstOrDefault(m => m.Codart == codart);
                    if (multiview is null)
                    {
                        // With no stored row, one is created only if the listing is still in the
                        // account map.
                        if (!cuenta.Items.TryGetValue(p.Id, out var li) || li is null) continue;  // ya no está publicado
                        // Title is cut to 60 characters; status is "A" for an active listing and
                        // "P" for any other state.
                        multiview = new Articulos_MeliModel
                        {
                            Codart = codart!,
                            Ml_Item_Id = p.Id,
                            Titulo_Ml = MercadoLibreDescriptor.Recortar(li.Titulo, 60),
                            Category_Id = li.Categoria ?? string.Empty,
                            Listing_Type = li.Tipo,
                            Condition = "new",
                            Precio = p.Precio,
                            Status = li.Estado == "active" ? "A" : "P",
                            Sync_Stop = false,
                        };
                        db.Articulos_Meli.Add(multiview);
                        movidos.Add(multiview);
                    }
                    else if (!string.Equals(multiview.Ml_Item_Id?.Trim(), p.Id, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Markup floored to two decimals: price 1234.567 over cost 1000 gives 0.234567
                    // × 10000 = 2345.67, floored to 2345, then 23.45; negative margins move away
                    // from zero, so -0.12345 becomes -12.35.
                    multiview.Poruti = Math.Floor((p.Precio / costo.Value - 1) * 10000m) / 100m;
                    fijados++;
                }
                // One save writes both new and updated rows.
                await db.SaveChangesAsync(ct);
                // Afuera counts every price not set, including unlinked listings.
                return (fijados, precios.Count - fijados);
            }
            finally
            {
                // Disposal sits in finally so the context is released even when resolving,
                // calculating or saving throws.
                await db.DisposeAsync();
            }
        }

        /// <summary>
        /// El precio de publicación. Con margen mira cuánto tiene que quedar en el bolsillo —costo x (1 + m/100)—,
        /// despeja el precio de las tarifas de Mercado Libre y lo vuelve a cerrar contra ellas, hasta cinco vueltas,
        /// porque el cargo depende del precio.
        /// </summary>
        private static async Task<MercadoLibrePrecioSimuladoDTO> SimularAsync(
            MercadoLibreApi api, MercadoLibreItemMapa? item, MercadoLibrePrecioMasivoDTO pedido,
            decimal? costo, MercadoLibreSimularPreciosRequestDTO opciones, CancellationToken ct)
        {
            var fila = new MercadoLibrePrecioSimuladoDTO { Id = pedido.Id, Costo = costo };
            // Fees can't be queried without category and listing type, so the row goes back with
            // only id and cost.
            if (item?.Categoria is null || item.Tipo is null) return fila;

            // A positive requested price wins over the listing's current price.
            decimal? precio = pedido.Precio > 0m ? pedido.Precio : item.Precio;

            if (opciones.Margen is { } m)
            {
                // Margin mode needs a positive cost; otherwise no price is proposed.
                if (costo is not > 0m) return fila;
                // For cost 1000 and margin 30 the target net is 1300.
                var objetivo = costo.Value * (1m + m / 100m);
                // The first tariff is estimated at the current listing price if it is positive,
                // else at the target itself.
                var t = await MercadoLibreTarifas.TarifaAsync(api, item.Precio is > 0m ? item.Precio.Value : objetivo, item.Categoria, item.Tipo, ct);
                for (var vuelta = 0; vuelta < 5; vuelta++)
                {
                    var porcentaje = t.Porcentaje.GetValueOrDefault() / 100m;
                    // A percentage of 100% or more would make the divisor zero or negative.
                    if (porcentaje >= 1m) return fila;
                    // Price solved from net = price × (1 − p) − fixed: target 1300, fixed 100, 13%
                    // gives 1400 / 0.87 ≈ 1609.20 before rounding.
                    precio = MercadoLibreCalculo.Redondear((objetivo + t.Fijo) / (1m - porcentaje), opciones.Redondeo, opciones.TerminaEn);
                    t = await MercadoLibreTarifas.TarifaAsync(api, precio.Value, item.Categoria, item.Tipo, ct);
                    // Stops once the net at the rounded price reaches the target; after five
                    // rounds the last price is kept even if it falls short.
                    if (precio.Value - t.Cargo >= objetivo) break;
                }
            }

            // Without a requested price, a current price or a solvable margin there is nothing to
            // price.
            if (precio is not > 0m) return fila;

            // The tariff is read again at the final price so Cargo matches the reported Precio.
            var fila2 = await MercadoLibreTarifas.TarifaAsync(api, precio.Value, item.Categoria, item.Tipo, ct);
            fila.Precio = precio;
            fila.Cargo = fila2.Cargo;
            fila.TeQueda = precio.Value - fila2.Cargo;
            // Margin over cost with one decimal: net 1400 on cost 1000 gives 40.0.
            if (costo is > 0m) fila.Margen = Math.Round((fila.TeQueda.Value - costo.Value) / costo.Value * 100m, 1);
            return fila;
        }

        /// <summary>Simula, para cada publicación pedida, el precio (o el que deja el margen pedido), lo que cobra
        /// Mercado Libre y lo que queda. No escribe nada.</summary>
        public async Task<MercadoLibrePreciosSimuladosDTO> SimularPreciosAsync(MercadoLibreSimularPreciosRequestDTO pedido, CancellationToken ct = default)
        {
            var dto = new MercadoLibrePreciosSimuladosDTO();
            var alias = Alias();
            if (alias is null) return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa."));
            try
            {
                var (api, conexion) = await conexiones.ApiAsync(alias, ct);
                var reglas = MercadoLibreVinculos.Reglas(await conexiones.LeerReglasAsync(alias, ct));
                dto.MargenMinimo = reglas.MargenMinimo;
                var cuenta = mapa.Leer(alias, conexion.VendedorId);
                await using var db = dbFactory.CreateDbContext(alias);
                var vinculos = await MercadoLibreVinculos.ResolverAsync(db, cuenta, ct);
                // OfType<string> drops the null codes of unlinked listings before the costs are
                // computed in one batch.
                var codigos = pedido.Items.Select(p => vinculos.PorItem.GetValueOrDefault(p.Id).Codart).OfType<string>().Distinct().ToList();
                var publicables = codigos.Count == 0 ? [] : await calculo.CalcularAsync(db, reglas, codigos, ct, desglose: true);
                foreach (var p in pedido.Items)
                {
                    // El costo es el del artículo vinculado antes del recargo; sin vínculo se simula sin margen.
                    var codart = vinculos.PorItem.GetValueOrDefault(p.Id).Codart;
                    var costo = codart is null ? null : publicables.GetValueOrDefault(codart)?.Desglose?.AntesDelRecargo;
                    // A listing missing from the account map is passed as null, so its row has no
                    // price; listings are simulated one after another.
                    dto.Items.Add(await SimularAsync(api, cuenta.Items.GetValueOrDefault(p.Id), p, costo, pedido, ct));
                }
                return dto;
            }
            catch (MercadoLibreSinConexionException ex) { return Fallar(dto, CreateParameterError(ex.Message)); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or MercadoLibreApiException)
            {
                // Network errors, cancellations and API errors become one message for the whole
                // request; any other exception propagates.
                return Fallar(dto, CreateParameterError("Mercado Libre no respondió. Probá de nuevo en un rato."));
            }
        }

        /// <summary>
        /// Pausar, activar, finalizar o volver a mandar. Las primeras tres cambian el estado y la cuarta manda de nuevo
        /// los artículos vinculados. Cada una acierta o falla sola — una no existe y las demás igual — y el resumen
        /// dice cuántas bien y cuáles no.
        /// </summary>
        public async Task<MercadoLibreResultadoDTO> AccionAsync(MercadoLibreAccionRequestDTO pedido, CancellationToken ct = default)
        {
            var dto = new MercadoLibreResultadoDTO();
            var alias = Alias();
            if (alias is null) return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa."));

            // Maps each action to the status value Mercado Libre expects.
            var estado = pedido.Accion switch
            {
                "pausar" => "paused",
                "activar" => "active",
                "finalizar" => "closed",
                _ => null   // reenviar no cambia el estado
            };
            // An unknown action is rejected before any call to Mercado Libre.
            if (estado is null && pedido.Accion != "reenviar")
                return Fallar(dto, CreateParameterError("Acción desconocida."));
            if (pedido.Ids.Count == 0)
                return Fallar(dto, CreateParameterError("Elegí al menos una publicación."));

            MercadoLibreApi api;
            MercadoLibreConexion conexion;
            // Only a missing connection is handled here; other failures while connecting
            // propagate.
            try { (api, conexion) = await conexiones.ApiAsync(alias, ct); }
            catch (MercadoLibreSinConexionException ex) { return Fallar(dto, CreateParameterError(ex.Message)); }

            var codigos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Duplicate ids, ignoring case, are dropped so each listing is touched once.
            foreach (var id in pedido.Ids.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    if (estado is not null)
                        await api.CambiarAsync($"items/{Uri.EscapeDataString(id)}", new { status = estado }, ct);
                    // Re-reading after the change stores Mercado Libre's real state in the map;
                    // for reenviar this read is the only call per id, and a null read still counts
                    // as done.
                    var leido = await api.LeerAsync($"items/{Uri.EscapeDataString(id)}", ct);
                    if (leido is not null)
                        mapa.Guardar(alias, conexion.VendedorId, MercadoLibreMapa.DesdeItem(leido));
                    dto.Hechos++;
                }
                catch (MercadoLibreApiException ex) { dto.Fallas.Add(new() { Clave = id, Texto = ex.ParaElUsuario }); }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                { dto.Fallas.Add(new() { Clave = id, Texto = "Mercado Libre no respondió." }); }
            }

            // The resend runs even when some ids failed above.
            if (pedido.Accion == "reenviar")
            {
                // El código de cada una sale de los vínculos guardados, no de la pantalla.
                var db = dbFactory.CreateDbContext(alias);
                try
                {
                    var vinculos = await MercadoLibreVinculos.ResolverAsync(db, mapa.Leer(alias, conexion.VendedorId), ct);
                    // An article is resent if any of its linked items is among the requested ids.
                    foreach (var (cod, vs) in vinculos.PorCodart)
                        if (vs.Any(d => pedido.Ids.Contains(d.ItemId, StringComparer.OrdinalIgnoreCase))) codigos.Add(cod);

                    // The publisher comes from a fresh scope, which is disposed when the try block
                    // ends.
                    using var scope = scopes.CreateScope();
                    var pub = scope.ServiceProvider.GetRequiredService<MercadoLibrePublicador>();
                    var enviado = await pub.MandarAsync(alias, todo: false, codigos.ToList(), ct);
                    // When the publisher doesn't send, the codes are queued to go out later.
                    if (!enviado) salida.Encolar(alias, codigos);
                }
                finally { await db.DisposeAsync(); }
            }

            var verbo = pedido.Accion switch { "pausar" => "pausó", "activar" => "activó", "finalizar" => "finalizó", _ => "volvió a mandar" };
            // The log lists the first five ids plus a count of the rest, only the first failure's
            // text, and up to ten ids as the resource.
            actividad.Registrar(alias, new MercadoLibreActividadDTO
            {
                Sentido = MercadoLibreSentido.HaciaMercadoLibre,
                Resultado = dto.Fallas.Count == 0 ? MercadoLibreResultado.Hecho : MercadoLibreResultado.ConError,
                Que = $"{dto.Hechos} {(dto.Hechos == 1 ? "publicación" : "publicaciones")}",
                Detalle = $"{Usuario() ?? "Un usuario"} {verbo} {string.Join(", ", pedido.Ids.Take(5))}{(pedido.Ids.Count > 5 ? $" y {pedido.Ids.Count - 5} más" : "")}."
                          + (dto.Fallas.Count > 0 ? $" No se pudo con {dto.Fallas.Count}: {dto.Fallas[0].Texto}" : ""),
                Evento = "items",
                Recurso = string.Join(",", pedido.Ids.Take(10)),
            });

            // Plural wording depends on whether exactly one listing succeeded.
            dto.Mensaje = dto.Fallas.Count == 0 ? $"Listo: {dto.Hechos} {(dto.Hechos == 1 ? "publicación" : "publicaciones")}." : $"{dto.Hechos} bien; {dto.Fallas.Count} no se pudieron.";
            return dto;
        }

        /// <summary>
        /// Marks the DTO as failed and returns the same instance, so callers can fail and return in
        /// one expression.
        /// </summary>
        private static T Fallar<T>(T dto, ErrorModelDTO error) where T : ResponseModelDTO
        {
            dto.Success = false;
            dto.Error = error;
            return dto;
        }

        /// <summary>Si la descripción nombra a Mercado Libre (ML, MELI o la palabra mercado).</summary>
        internal static bool NombraMercadoLibre(string? descri) =>
            descri is not null && (Regex.IsMatch(descri, @"\b(ML|MELI)\b", RegexOptions.IgnoreCase) || descri.Contains("mercado", StringComparison.OrdinalIgnoreCase));
    }
}
