/*
 * Asks the mail API whether a conversation has any incoming reply by listing up to 50 of its
 * messages, and returns true, false, or null when the request fails.
 */
using Microsoft.Extensions.Configuration;
using Npgsql;
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

using QuataTia.DTOs.Agenda;
using SabioDbContext;

namespace SabioAPI.Services.Agenda.Mail
{
    public sealed partial class AgendaMailService : ServiceErrorBase, IAgendaMailService
    {
        private async Task<bool?> EnEntrantesAsync(Envio e, string propia, Abierto b, CancellationToken ct)
        {
            // Single quotes are doubled so the conversation id stays inside the OData string
            // literal, then the whole expression is URL-escaped for the query string.
            string filter = Uri.EscapeDataString(
                "conversationId eq '" + e.Conversacion.Replace("'", "''") + "'");
            Respuesta r = await GraphAsync(b.Token, HttpMethod.Get,
                b.Base + "/messages?$filter=" + filter + "&$select=receivedDateTime,from,isDraft&$top=50", null, ct);
            // Returning null rather than false lets callers tell a failed lookup from a
            // conversation with no reply.
            if (!r.Ok) return null;
            JsonArray valor = r.Json?["value"] as JsonArray ?? new JsonArray();
            // A message counts only if it has a sender other than the given address and is not a
            // draft; a missing isDraft counts as not a draft.
            return valor.Any(delegate (JsonNode m)
            {
                JsonNode de = m?["from"]?["emailAddress"]?["address"];
                return de != null
                    && !de.GetValue<string>().Equals(propia, StringComparison.OrdinalIgnoreCase)
                    && m["isDraft"]?.GetValue<bool>() != true;
            });
        }
    }
}
