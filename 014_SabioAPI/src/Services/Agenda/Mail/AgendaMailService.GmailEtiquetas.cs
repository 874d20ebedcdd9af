/*
 * Resolves Gmail label names to label ids for an open mailbox, creating missing labels with a
 * color snapped to Gmail's fixed palette, then applies per-message label and tab changes through
 * the modify endpoint. IdsEtiquetasAsync feeds both CambiarGmailAsync and
 * CrearEtiquetasGmailAsync, and removes the mailbox address's entry from EtiquetasGmailVistas
 * after creating labels so the next read refetches them. The rest lists message ids page by page,
 * fetches metadata concurrently and reads sender, arrival time and label ids from that metadata.
 */
using System.Net;
using System.Text.Json.Nodes;
using QuataTia.DTOs.Agenda;

namespace SabioAPI.Services.Agenda.Mail
{
    public sealed partial class AgendaMailService
    {
        /// <summary>
        /// Returns a case-insensitive name-to-id map that also holds labels not asked for; blank
        /// names are never created, and with crear false the map is only read.
        /// </summary>
        private async Task<Dictionary<string, string>> IdsEtiquetasAsync(Abierto b, IEnumerable<string> nombres, IReadOnlyDictionary<string, string> colores, bool crear, CancellationToken ct)
        {
            var vistas = await EtiquetasGmailAsync(b, ct);
            // The fetched view maps id to name, so this inverts it; names differing only by case
            // keep the first id.
            var porNombre = vistas.GroupBy(p => p.Value, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Key, StringComparer.OrdinalIgnoreCase);
            var faltan = nombres.Where(n => !string.IsNullOrWhiteSpace(n) && !porNombre.ContainsKey(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (!crear || faltan.Count == 0) return porNombre; // lectura pura: sin etiqueta no hay mensaje
            foreach (var nombre in faltan)
            {
                var cuerpo = new JsonObject { ["name"] = nombre, ["labelListVisibility"] = "labelShow", ["messageListVisibility"] = "show" };
                if (colores?.GetValueOrDefault(nombre) is { } color) cuerpo["color"] = new JsonObject { ["backgroundColor"] = ColorGmail(color), ["textColor"] = "#ffffff" };
                var r = await GmailAsync(b, HttpMethod.Post, "labels", Json(cuerpo), ct);
                // Remove returns true only when a color was set, so the retry without color
                // happens only for labels that had one.
                if (r.Codigo == HttpStatusCode.BadRequest && cuerpo.Remove("color")) r = await GmailAsync(b, HttpMethod.Post, "labels", Json(cuerpo), ct); // los presets pueden rebasar la paleta fija de Gmail; el nombre no
                // On 409 the whole map is rebuilt from a forced refresh; the name appears in it
                // only if Gmail's existing label matches it case-insensitively.
                if (r.Ok && r.Json?["id"]?.GetValue<string>() is { } id) porNombre[nombre] = id;
                else if (r.Codigo == HttpStatusCode.Conflict) // ya existía en otra carpeta (case/acento): reusar
                    porNombre = (await EtiquetasGmailAsync(b, ct, refrescar: true)).GroupBy(p => p.Value, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Key, StringComparer.OrdinalIgnoreCase);
            }
            EtiquetasGmailVistas.TryRemove(b.Direccion, out _);
            return porNombre;
        }

        private static string ColorGmail(string preset)
        {
            var (r, g, b) = ColorRgb(MailOrdenReglas.Hex(preset));
            // Picks the palette entry with the smallest squared RGB distance, e.g. (200,0,0)
            // against (255,0,0) scores 55² = 3025.
            return ColoresGmail.MinBy(c => { var (r2, g2, b2) = ColorRgb(c); return (r2 - r) * (r2 - r) + (g2 - g) * (g2 - g) + (b2 - b) * (b2 - b); })!;
        }

        // "Otros": el mensaje lleva alguna de las pestañas nativas de Gmail fuera de Principal.
        private static bool EsOtrosGmail(IEnumerable<string> etiquetas) => etiquetas.Any(e => PestanasOtros.Contains(e, StringComparer.Ordinal));

        /// <summary>
        /// A message without labelIds yields an empty set.
        /// </summary>
        private static HashSet<string> EtiquetasDe(JsonNode m) => (m["labelIds"]?.AsArray() ?? []).Select(e => e?.GetValue<string>()).Where(e => e is not null).Select(e => e!).ToHashSet(StringComparer.Ordinal);

        // El mapa del usuario manda sobre Gmail: agregar y quitar etiquetas en el mismo movimiento. Por mensaje, no bloque.
        private async Task<int> CambiarGmailAsync(Abierto b, IReadOnlyCollection<CambioGmail> cambios, IReadOnlyDictionary<string, string> colores, CancellationToken ct)
        {
            if (cambios.Count == 0) return 0;
            // Only the Despues names are resolved with creation; Antes names absent from Gmail get
            // no id and are silently left out of the removals.
            var ids = await IdsEtiquetasAsync(b, cambios.SelectMany(c => c.Despues), colores, crear: true, ct);
            var hechos = 0;
            await Task.WhenAll(cambios.Select(async c =>
            {
                // Name differences compare case-insensitively, and names with no id are dropped
                // rather than failing the message.
                var agregar = c.Despues.Except(c.Antes, StringComparer.OrdinalIgnoreCase).Select(n => ids.GetValueOrDefault(n)).Where(i => i is not null).Select(i => i!).ToList();
                var quitar = c.Antes.Except(c.Despues, StringComparer.OrdinalIgnoreCase).Select(n => ids.GetValueOrDefault(n)).Where(i => i is not null).Select(i => i!).ToList();
                // true moves the message to Promotions, false back to Primary clearing every other
                // tab; null leaves tabs untouched.
                if (c.Otros is true) { agregar.Add("CATEGORY_PROMOTIONS"); quitar.Add("CATEGORY_PERSONAL"); }
                else if (c.Otros is false) { agregar.Add("CATEGORY_PERSONAL"); quitar.AddRange(PestanasOtros); }
                if (agregar.Count == 0 && quitar.Count == 0) return;
                var r = await GmailAsync(b, HttpMethod.Post, $"messages/{Uri.EscapeDataString(c.Id)}/modify",
                    Json(new JsonObject { ["addLabelIds"] = new JsonArray(agregar.Distinct().Select(e => (JsonNode)e).ToArray()), ["removeLabelIds"] = new JsonArray(quitar.Distinct().Except(agregar).Select(e => (JsonNode)e).ToArray()) }), ct);
                // The lambdas run concurrently, hence the atomic increment; failed messages are
                // only missing from the count.
                if (r.Ok) Interlocked.Increment(ref hechos);
            }));
            return hechos;
        }

        /// <summary>
        /// A null list gives an empty map; for repeated names the first color wins.
        /// </summary>
        private static Dictionary<string, string> ColoresDe(IEnumerable<MailEtiquetaDTO>? etiquetas) => (etiquetas ?? []).GroupBy(e => e.Nombre, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Color, StringComparer.OrdinalIgnoreCase);

        private async Task CrearEtiquetasGmailAsync(Abierto b, IReadOnlyCollection<MailEtiquetaDTO> etiquetas, CancellationToken ct)
        {
            // "Para responder" is appended last, so a caller label with that name keeps its own
            // color.
            var colores = ColoresDe(etiquetas.Append(new MailEtiquetaDTO { Nombre = "Para responder", Color = "preset0" }));
            await IdsEtiquetasAsync(b, colores.Keys, colores, crear: true, ct);
        }

        private async Task<List<JsonNode>> MetadatosGmailAsync(Abierto b, IEnumerable<string> ids, CancellationToken ct, string? encabezados = null)
        {
            // One GET per distinct id in parallel; failed responses are dropped, so the result can
            // be shorter than the input.
            var e = await Task.WhenAll(ids.Distinct(StringComparer.Ordinal).Select(id =>
                GmailAsync(b, HttpMethod.Get, $"messages/{Uri.EscapeDataString(id)}?format=metadata&{encabezados ?? EncabezadosLista}", null, ct)));
            return e.Where(r => r.Ok && r.Json?["id"] is not null).Select(r => r.Json!).ToList();
        }

        private async Task<(List<string> Ids, Respuesta? Fallo)> IdsGmailAsync(Abierto b, string consulta, int tope, CancellationToken ct, string? etiqueta = null)
        {
            var ids = new List<string>();
            string? pagina = null;
            do
            {
                // Each page asks for at most 500 and no more than what remains: tope 1200 requests
                // 500, 500, then 200.
                var q = $"messages?maxResults={Math.Min(500, tope - ids.Count)}&q={Uri.EscapeDataString(consulta)}" + (etiqueta is null ? "" : $"&labelIds={Uri.EscapeDataString(etiqueta)}") + (pagina is null ? "" : $"&pageToken={Uri.EscapeDataString(pagina)}");
                var r = await GmailAsync(b, HttpMethod.Get, q, null, ct);
                // On failure the ids gathered so far come back together with the failing response.
                if (!r.Ok) return (ids, r);
                ids.AddRange((r.Json?["messages"]?.AsArray() ?? []).Select(m => m?["id"]?.GetValue<string>()).Where(i => i is not null).Select(i => i!));
                pagina = r.Json?["nextPageToken"]?.GetValue<string>();
            } while (pagina is not null && ids.Count < tope);
            return (ids, null);
        }

        // remitente y fecha vienen ya en el metadata que la corrida va a pedir de todos modos
        private static (string, string?) RemitenteGmail(JsonNode m) { var d = DireccionesGmail(Encabezado(m["payload"], "From")).FirstOrDefault(); return d is null ? (string.Empty, null) : (d.Direccion.Trim().ToLowerInvariant(), d.Nombre?.Trim()); }
        /// <summary>
        /// internalDate is epoch milliseconds as a string; if missing or unparsable the current UTC
        /// time is used.
        /// </summary>
        private static DateTime LlegoGmail(JsonNode m) => long.TryParse(m["internalDate"]?.GetValue<string>(), out var ms) ? DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime : DateTime.UtcNow;
    }
}
