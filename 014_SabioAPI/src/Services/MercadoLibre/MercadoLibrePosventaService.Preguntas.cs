/*
 * Backs the questions inbox of the seller's publications. PreguntasAsync reads unanswered
 * questions, and answered ones on request. It joins each question to the item map and to its ERP
 * article code, adds the publishable stock per variant and the physical stock per warehouse, then
 * sorts. ResponderAsync posts an answer. BorrarPreguntaAsync deletes a question and can block its
 * author. All three start from the company alias, get the API client from conexiones, log
 * successes in actividad and turn connection and API failures into failed DTOs.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Serilog;
using SabioAPI.Extensions;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.MercadoLibre;
using SabioDbContext;

namespace SabioAPI.Services.MercadoLibre
{
    public sealed partial class MercadoLibrePosventaService
    {
        public async Task<MercadoLibrePreguntasDTO> PreguntasAsync(bool respondidas, CancellationToken ct = default)
        {
            MercadoLibrePreguntasDTO dto = new();

            string? alias = Alias();
            if (alias is null)
                return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa."));

            try
            {
                (MercadoLibreApi api, MercadoLibreConexion conexion) = await conexiones.ApiAsync(alias, ct);
                // The rules supply the quick answers shown in the inbox. They later also supply
                // the warehouses that may be published and the input to the stock calculation.
                MercadoLibreReglasDTO reglas = MercadoLibreVinculos.Reglas(await conexiones.LeerReglasAsync(alias, ct));
                dto.Rapidas = reglas.RespuestasRapidas;

                // Only the first 50 unanswered questions, oldest first, are listed. The total
                // field still gives the full unanswered count, so SinResponder can be larger than
                // the number of rows.
                string pendientes = $"questions/search?seller_id={conexion.VendedorId}&status=UNANSWERED&api_version=4&sort_fields=date_created&sort_types=ASC&limit=50";
                JsonNode? pendientesLeidas = await api.LeerAsync(pendientes, ct);
                dto.SinResponder = (int)(MercadoLibreApp.Numero(pendientesLeidas?["total"]) ?? 0);

                try
                {
                    JsonNode? tiempo = await api.LeerAsync($"users/{conexion.VendedorId}/questions/response_time", ct);
                    decimal? minutos = MercadoLibreApp.Numero(tiempo?["total"]?["response_time"]);
                    // Minutes are rounded with the default midpoint-to-even rule: 12.5 becomes 12
                    // and 13.5 becomes 14. A missing value leaves TiempoRespuesta null.
                    dto.TiempoRespuesta = minutos.HasValue ? (int)Math.Round(minutos.Value) : null;
                }
                catch (MercadoLibreApiException) { /* a veces no hay dato: no vale la pena tumbar la bandeja por esto */ }

                JsonNode? leidas = pendientesLeidas;
                List<JsonNode> preguntasLeidas = (leidas?["questions"] as JsonArray)?.OfType<JsonNode>().ToList() ?? [];

                // Answered questions come from a second page of 50 of all questions, newest first.
                // Unanswered ones are filtered out there so they do not appear twice.
                if (respondidas)
                {
                    string todas = $"questions/search?seller_id={conexion.VendedorId}&api_version=4&sort_fields=date_created&sort_types=DESC&limit=50";
                    JsonNode? deTodas = await api.LeerAsync(todas, ct);
                    preguntasLeidas.AddRange((deTodas?["questions"] as JsonArray)?.OfType<JsonNode>().Where(q => MercadoLibreApp.Texto(q["status"]) != "UNANSWERED") ?? []);
                }

                // Una pregunta suele venir atada a una variante: hay que mostrar el stock de LA VARIANTE,
                // no el de otro color o talle de la misma publicación.
                MercadoLibreMapaCuenta mapa = mapas.Leer(alias, conexion.VendedorId);
                await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
                MercadoLibreVinculosCuenta vinculos = await MercadoLibreVinculos.ResolverAsync(db, mapa, ct);

                foreach (JsonNode pregunta in preguntasLeidas)
                {
                    string itemId = MercadoLibreApp.Texto(pregunta["item_id"]) ?? string.Empty;
                    // An item missing from the map leaves title, photo and price null, but the
                    // question is still listed.
                    MercadoLibreItemMapa? item = mapa.Items.GetValueOrDefault(itemId);

                    // Ids that fail to parse become 0, and a missing date becomes the current
                    // time. Codart stays null when the item has no ERP link.
                    dto.Items.Add(new MercadoLibrePreguntaDTO
                    {
                        Id          = long.TryParse(MercadoLibreApp.Texto(pregunta["id"]), out long preguntaId) ? preguntaId : 0,
                        ItemId      = itemId,
                        Titulo      = item?.Titulo,
                        Foto        = item?.Foto,
                        Precio      = item?.Precio,
                        Texto       = MercadoLibreApp.Texto(pregunta["text"]) ?? string.Empty,
                        Fecha       = MercadoLibreVentasMapa.Fecha(pregunta["date_created"]) ?? DateTime.Now,
                        Estado      = MercadoLibreApp.Texto(pregunta["status"]) ?? string.Empty,
                        CompradorId = long.TryParse(MercadoLibreApp.Texto(pregunta["from"]?["id"]), out long compradorId) ? compradorId : 0,
                        Respuesta   = MercadoLibreApp.Texto(pregunta["answer"]?["text"]),
                        RespondidaEl = MercadoLibreVentasMapa.Fecha(pregunta["answer"]?["date_created"]),
                        Codart      = vinculos.PorItem.GetValueOrDefault(itemId).Item1
                    });
                }

                List<string> publicacionesDelPanel = [.. dto.Items.Select(p => p.ItemId).Distinct()];
                // Only ERP codes linked to a publication shown in the panel go to the stock
                // calculation, so it covers just what is displayed.
                List<string> codigos = [.. publicacionesDelPanel.SelectMany(i => vinculos.PorCodart.Where(x => x.Value.Any(d => d.ItemId == i)).Select(x => x.Key)).Distinct()];
                Dictionary<string, MercadoLibrePublicable> valores = await calculo.CalcularAsync(db, reglas, codigos, ct);

                foreach (MercadoLibrePreguntaDTO pregunta in dto.Items)
                {
                    MercadoLibreItemMapa? item = mapa.Items.GetValueOrDefault(pregunta.ItemId);
                    // Items with variants get one row per variant that has a linked code, keyed by
                    // the variant combination. A linked code missing from valores shows "—". Items
                    // without variants get a single "Publicable" row, but only when their code was
                    // calculated.
                    if (item?.Variantes is { Count: > 0 })
                    {
                        pregunta.StockErp = [.. item.Variantes
                            .Select(v => (Variante: v, Codart: vinculos.PorVariante.GetValueOrDefault(MercadoLibreVinculosCuenta.Clave(item.Id, v.Id))))
                            .Where(x => x.Codart is not null)
                            .Select(x =>
                            {
                                var valor = valores.GetValueOrDefault(x.Codart!);
                                return new MercadoLibreOpcionDTO { Clave = x.Variante.Combinacion, Texto = valor?.Stock.ToString(CultureInfo.InvariantCulture) ?? "—" };
                            })];
                    }
                    else if (pregunta.Codart is not null && valores.TryGetValue(pregunta.Codart, out MercadoLibrePublicable? valor))
                    {
                        pregunta.StockErp = [new MercadoLibreOpcionDTO { Clave = "Publicable", Texto = valor.Stock.ToString(CultureInfo.InvariantCulture) }];
                    }
                }

                List<MercadoLibrePreguntaDTO> conCodart = dto.Items.Where(p => p.Codart is not null).ToList();
                List<string> codartPreguntas = [.. conCodart.Select(p => p.Codart!).Distinct()];
                // Physical stock is queried one warehouse at a time, in warehouse number order,
                // for all question codes at once. Rows are grouped by trimmed code, ignoring case,
                // and summed.
                if (codartPreguntas.Count > 0)
                {
                    HashSet<short> depositosVendibles = [.. reglas.Depositos];
                    var depositos = await db.Depositos.AsNoTracking().OrderBy(d => d.Numero).Select(d => new { d.Numero, d.Nombre }).ToListAsync(ct);
                    foreach (var deposito in depositos)
                    {
                        List<StockPorArticuloDto> stockFisico = await stockService.QueryStockFisicoDepositos(db, [deposito.Numero], codartPreguntas).ToListAsync(ct);
                        Dictionary<string, decimal> cantidades = stockFisico.GroupBy(s => s.Codart.Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Sum(s => s.Cantidad), StringComparer.OrdinalIgnoreCase);
                        // Only non-zero quantities are added, so a question lists just the
                        // warehouses that hold its article. When the rules name warehouses, every
                        // other warehouse is marked "no se publica"; with an empty list none is
                        // marked. Example: with rules {1}, warehouse 2 holding 3.5 shows "3.5"
                        // with that note.
                        foreach (MercadoLibrePreguntaDTO p in conCodart.Where(x => cantidades.GetValueOrDefault(x.Codart!) != 0))
                            p.StockDepositos.Add(new MercadoLibreOpcionDTO { Clave = deposito.Nombre?.Trim() ?? deposito.Numero.ToString(CultureInfo.InvariantCulture), Texto = cantidades[p.Codart!].ToString("0.##", CultureInfo.InvariantCulture), Detalle = depositosVendibles.Count is > 0 && !depositosVendibles.Contains(deposito.Numero) ? "no se publica" : null });
                    }
                }

                // Unanswered questions come first, because false sorts before true, and they run
                // oldest first. Answered ones all get MaxValue in the second key, so the last key
                // orders them newest first. Unanswered from Monday and Wednesday plus answered
                // from Tuesday and Thursday come out as Monday, Wednesday, Thursday, Tuesday.
                dto.Items = dto.Items.OrderBy(p => p.Estado != "UNANSWERED").ThenBy(p => p.Estado == "UNANSWERED" ? p.Fecha : DateTime.MaxValue).ThenByDescending(p => p.Fecha).ToList();
            }
            catch (MercadoLibreSinConexionException erConCodigoCaido) { return Fallar(dto, CreateParameterError(erConCodigoCaido.Message)); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or MercadoLibreApiException) { return Fallar(dto, CreateParameterError("Mercado Libre no respondió. Probá de nuevo en un rato.")); }

            return dto;
        }

        public async Task<MercadoLibreMensajeDTO> ResponderAsync(long id, string texto, CancellationToken ct = default)
        {
            MercadoLibreMensajeDTO dto = new();

            string? alias = Alias();
            if (alias is null) return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa."));

            // The text is trimmed before the 1 to 2000 character check, so whitespace alone fails
            // as empty.
            texto = texto.Trim();
            if (texto.Length is 0 or > MercadoLibrePosventaService.LargoRespuesta)
                return Fallar(dto, CreateParameterError($"La respuesta va de 1 a {MercadoLibrePosventaService.LargoRespuesta} caracteres."));

            try
            {
                (MercadoLibreApi api, _) = await conexiones.ApiAsync(alias, ct);
                // The answer is posted with the question id. The activity log keeps at most the
                // first 140 characters of the text.
                await api.CrearAsync("answers", new { question_id = id, text = texto }, ct);
                actividad.Registrar(alias, new MercadoLibreActividadDTO { Sentido = MercadoLibreSentido.Entrada, Resultado = MercadoLibreResultado.Exitoso, Que = "Pregunta respondida", Detalle = $"{Usuario() ?? "Un usuario"} respondió: «{MercadoLibreDescriptor.Recortar(texto, 140)}»", Evento = "questions", Recurso = $"/questions/{id}" });
                dto.Mensaje = "Listo: la respuesta ya está en la publicación.";
            }
            catch (MercadoLibreSinConexionException erConCodigoCaido) { return Fallar(dto, CreateParameterError(erConCodigoCaido.Message)); }
            catch (MercadoLibreApiException erConCodigoCaido) { return Fallar(dto, CreateParameterError($"Mercado Libre no aceptó la respuesta: {erConCodigoCaido.Mensaje}")); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return Fallar(dto, CreateParameterError("Mercado Libre no respondió. Probá de nuevo en un rato.")); }

            return dto;
        }

        public async Task<MercadoLibreMensajeDTO> BorrarPreguntaAsync(long id, bool bloquear, CancellationToken ct = default)
        {
            MercadoLibreMensajeDTO dto = new();

            string? alias = Alias();
            if (alias is null) return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa."));

            try
            {
                (MercadoLibreApi api, MercadoLibreConexion conexion) = await conexiones.ApiAsync(alias, ct);

                // La pregunta hay que leerla antes de borrarla: si no, no hay de qué comprador bloquear.
                JsonNode? pregunta = await api.LeerAsync($"questions/{id}?api_version=4", ct);
                await api.BorrarAsync($"questions/{id}", ct);

                // Blocking needs the author id from the earlier read. If the id cannot be parsed,
                // the block is skipped without an error.
                if (bloquear && long.TryParse(MercadoLibreApp.Texto(pregunta?["from"]?["id"]), out long comprador))
                {
                    // El bloqueo va asociado a la cuenta, no a la pregunta que lo disparó.
                    await api.CrearAsync($"users/{conexion.VendedorId}/questions_blacklist", new { user_id = comprador }, ct);
                }

                // The entry is written only after the delete, and the block when asked, succeeded.
                // The quoted question text is cut to 120 characters.
                actividad.Registrar(alias, new MercadoLibreActividadDTO { Sentido = MercadoLibreSentido.Entrada, Resultado = MercadoLibreResultado.Exitoso, Que = bloquear ? "Pregunta borrada y comprador bloqueado" : "Pregunta borrada", Detalle = $"{Usuario() ?? "Un usuario"} borró «{MercadoLibreDescriptor.Recortar(MercadoLibreApp.Texto(pregunta?["text"]), 120)}».", Evento = "questions", Recurso = $"/questions/{id}" });

                dto.Mensaje = bloquear
                    ? "Listo: la pregunta se borró y ese comprador ya no puede preguntarte."
                    : "Listo: la pregunta se borró.";
            }
            catch (MercadoLibreSinConexionException erConCodigoCaido) { return Fallar(dto, CreateParameterError(erConCodigoCaido.Message)); }
            catch (MercadoLibreApiException erConCodigoCaido) { return Fallar(dto, CreateParameterError($"Mercado Libre no lo aceptó: {erConCodigoCaido.Mensaje}")); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return Fallar(dto, CreateParameterError("Mercado Libre no respondió. Probá de nuevo en un rato.")); }

            return dto;
        }
    }
}
