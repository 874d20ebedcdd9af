/*
 * Reads every listing of a seller in two steps. IdsAsync walks the scan search page by page, using
 * the scroll id returned by each response. ItemsAsync then fetches the details of those ids in
 * batches through the bulk endpoint. Both report progress through optional callbacks.
 */
using System.Text.Json.Nodes;

namespace SabioAPI.Services.MercadoLibre;

/// <summary>
/// Leer TODA la cuenta —todas sus publicaciones— del Mercado Libre.
/// Primero los ids (scroll, sin límite), después el detalle HASTA 20 por consulta.
/// </summary>
public static class MercadoLibreLectura
{
    private const int PorPagina = 100;
    public const int PorLote = 20;

    public static async Task<List<string>> IdsAsync(
        MercadoLibreApi api, long vendedor, Action<int, int>? avance, CancellationToken ct)
    {
        List<string> ids = new();
        // Removes ids repeated across pages, ignoring case, while keeping first-seen order.
        HashSet<string> vistos = new(StringComparer.OrdinalIgnoreCase);
        string? scroll = null;

        // Stops on an empty or unreadable page, or when a response carries no scroll id.
        do
        {
            string url = $"users/{vendedor}/items/search?search_type=scan&limit={PorPagina}"
                         + (scroll == null ? string.Empty : $"&scroll_id={Uri.EscapeDataString(scroll)}");
            JsonNode? resp = await api.LeerAsync(url, ct);

            List<string> pagina = (resp?["results"] as JsonArray)
                                     ?.Select(MercadoLibreApp.Texto)
                                     .OfType<string>()
                                     .ToList() ?? new List<string>();
            if (pagina.Count == 0)
            {
                break;
            }
            foreach (string id in pagina)
            {
                if (vistos.Add(id))
                {
                    ids.Add(id);
                }
            }
            // Reports the ids gathered so far and the total from paging. Without a total, the
            // count so far is reported as the total.
            avance?.Invoke(ids.Count, (int)(MercadoLibreApp.Numero(resp?["paging"]?["total"]) ?? ids.Count));
            scroll = MercadoLibreApp.Texto(resp?["scroll_id"]);
        } while (!string.IsNullOrEmpty(scroll));

        return ids;
    }

    /// <summary>
    /// Si algún elemento falla (ej: status_code 403) simplemente no se incluye.
    /// </summary>
    public static async Task<List<JsonNode>> ItemsAsync(
        MercadoLibreApi api, IReadOnlyCollection<string> ids, Action<int>? avance, CancellationToken ct)
    {
        List<JsonNode> items = new();

        // For example, 45 ids become batches of 20, 20 and 5, making three requests.
        foreach (string[] lote in ids.Chunk(PorLote))
        {
            JsonNode? resp = await api.LeerAsync(
                "items/bulk?ids=" + string.Join(',', lote.Select(Uri.EscapeDataString)), ct);

            foreach (JsonNode? enTanda in resp as JsonArray ?? new JsonArray())
            {
                JsonObject? body = enTanda?["body"] as JsonObject;
                // Keeps an entry only if it has a non-empty body with an id and a status of 200.
                // The status is taken from status_code, else code, else assumed to be 200.
                if (body is { Count: > 0 }
                    && (MercadoLibreApp.Numero(enTanda!["status_code"])
                        ?? MercadoLibreApp.Numero(enTanda!["code"]) ?? 200) == 200
                    && MercadoLibreApp.Texto(body["id"]) != null)
                {
                    items.Add(body);
                }
            }
            // Reports the items kept so far, not the ids requested.
            avance?.Invoke(items.Count);
        }
        return items;
    }
}
