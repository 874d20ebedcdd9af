/*
 * Collects the open claims where the connected seller is the respondent, most recently updated
 * first. It reads pages of 50 while the offset stays under TopeLista. It stops on a short page or
 * once paging.total is reached; a missing total stops it after the first full page. PosventaAsync
 * uses the list both for its rows and for the claim count.
 */
using System.Text.Json.Nodes;
using Serilog;
using SabioAPI.Extensions;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.MercadoLibre;

namespace SabioAPI.Services.MercadoLibre
{
    public sealed partial class MercadoLibrePosventaService
    {
        internal static async Task<List<JsonNode>> ReclamosAbiertosAsync(MercadoLibreApi api, long vendedor, CancellationToken ct)
        {
            const int tope = MercadoLibrePosventaService.TopeLista;
            List<JsonNode> todos = [];
            int offset = 0;

            while (offset < tope)
            {
                JsonNode? pagina = await api.LeerAsync($"post-purchase/v1/claims/search?players.role=respondent&players.user_id={vendedor}&status=opened&sort=last_updated:desc&limit=50&offset={offset}", ct);
                List<JsonNode> reclamos = (pagina?["data"] as JsonArray)?.OfType<JsonNode>().ToList() ?? [];
                todos.AddRange(reclamos);

                if (reclamos.Count < 50) break;
                if (todos.Count >= (MercadoLibreApp.Numero(pagina?["paging"]?["total"]) ?? 0)) break;
                offset += 50;
            }

            return todos;
        }
    }
}
