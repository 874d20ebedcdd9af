/*
 * Gets Google service-account tokens that act as a given mailbox, reads recent mail through Graph
 * into the latest received time per conversation, and reconciles stored mail settings against the
 * user table. Delegated tokens are cached in TokensDelegados under the key mailbox|scope and
 * shared across calls. The conversation scan reads at most three pages and says where it stopped.
 * The user reconciliation deletes orphaned settings, clears in-memory state, turns off notices and
 * then returns the users whose accounts can renew themselves.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Responses;
using Microsoft.EntityFrameworkCore;
using Serilog;
using SabioDbContext;
using Comunes;

namespace SabioAPI.Services.Agenda.Mail
{
    public sealed partial class AgendaMailService : ServiceErrorBase, IAgendaMailService
    {
        /// <summary>Token de la cuenta de servicio actuando como el buzón (delegación de todo el dominio). Se reusa mientras le queden más de 5 minutos; devuelve el token o el motivo por el que no se pudo.</summary>
        private async Task<(string? Token, string? Error)> TokenDelegadoAsync(string buzon, string alcance, CancellationToken ct)
        {
            string? json = oauth.GoogleCuentaServicio;
            if (json == null)
                return (null, "Para los buzones compartidos de Gmail falta la cuenta de servicio en la configuración (Videollamadas → Gmail · Cuenta de servicio).");
            // The cache key includes the scope, so the same mailbox asked for under two scopes
            // keeps two separate tokens.
            string clave = buzon + "|" + alcance;
            // A token is stored with an expiry 55 minutes after it was fetched and is reused while
            // that expiry is more than 5 minutes away. For example, a token fetched at 10:00 is
            // stored until 10:55 and is reused only through 10:50.
            if (TokensDelegados.TryGetValue(clave, out var guardado) && guardado.Item2 > DateTime.UtcNow.AddMinutes(5))
                return (guardado.Item1, null);
            try
            {
                // The scoped credential impersonates the mailbox, so the token carries that user's
                // permissions rather than the service account's own.
                var credencial = GoogleCredential.FromJson(json).CreateScoped(new[] { alcance }).CreateWithUser(buzon);
                string token = await ((ITokenAccess)credencial).GetAccessTokenForRequestAsync(null, ct);
                TokensDelegados[clave] = (token, DateTime.UtcNow.AddMinutes(55));
                return (token, null);
            }
            catch (TokenResponseException ex)
            {
                string cliente = TryClienteDe(json);
                Comunes.MyLogger.logger.Warning($"Agenda · mail: Google no dio el token de la cuenta de servicio para {buzon}: {ex.Error?.Error} {ex.Error?.ErrorDescription}");
                // "unauthorized_client" returns setup steps naming the client id read from the key
                // and both delegated scopes. Any other Google error is shown with its description,
                // then its code, then a fixed fallback.
                string error = ex.Error?.Error == "unauthorized_client"
                    ? $"El administrador de Google Workspace todavía no autorizó a MelvaZa para los buzones de {Dominio(buzon)}: en admin.google.com → Seguridad → Controles de API → Delegación de todo el dominio, agregar el ID de cliente {cliente} con los alcances {AlcanceDelegado} y {AlcanceDelegados}."
                    : $"Google no dejó abrir {buzon}: {ex.Error?.ErrorDescription ?? ex.Error?.Error ?? "sin motivo"}.";
                return (null, error);
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is JsonException || ex is ArgumentException || ex is FormatException)
            {
                // These exception types are treated as an unusable configured key rather than a
                // refusal from Google.
                Comunes.MyLogger.logger.Error(ex, "Agenda · mail: la clave de la cuenta de servicio de Gmail no sirve.");
                return (null, "La clave de la cuenta de servicio de Gmail de la configuración no es válida: avisá a soporte.");
            }
        }

        /// <summary>Último recibido de cada conversación desde la fecha dada (sin borradores ni lo mandado por el propio buzón), hasta 3 páginas. Si quedaron páginas sin leer devuelve también el recibido más viejo que se alcanzó a ver.</summary>
        private async Task<(Dictionary<string, DateTime> Ultimos, DateTime? Corte, Respuesta? Error)> UltimosPorConversacionAsync(Abierto abierto, string desde, string propia, CancellationToken ct)
        {
            var ultimos = new Dictionary<string, DateTime>(StringComparer.Ordinal);
            DateTime? masViejo = null;
            // Results are filtered from the given date and sorted newest first, with 500 per page.
            // Across the three-page limit this is at most 1500 messages.
            string? url = $"{abierto.Base}/messages?$filter={Uri.EscapeDataString("receivedDateTime ge " + desde)}&$orderby=receivedDateTime desc" + "&$top=500&$select=conversationId,receivedDateTime,from,isDraft";
            for (int pagina = 0; url != null && pagina < 3; pagina++)
            {
                var respuesta = await GraphAsync(abierto.Token, HttpMethod.Get, url, null, ct, false, false, false);
                // On a failed page the entries gathered so far are returned together with the
                // failed response.
                if (!respuesta.Ok)
                    return (ultimos, null, respuesta);
                foreach (var mensaje in respuesta.Json?["value"]?.AsArray() ?? new JsonArray())
                {
                    DateTime? recibido = mensaje?["receivedDateTime"]?.GetValue<DateTime>().ToUniversalTime();
                    if (recibido is not DateTime fecha) continue;
                    // The oldest time is tracked before drafts, own messages and entries with no
                    // conversation are skipped, so it marks how far back the scan actually
                    // reached.
                    if (masViejo == null || fecha < masViejo) masViejo = fecha;
                    string? conversacion = mensaje!["conversationId"]?.GetValue<string>();
                    if (string.IsNullOrEmpty(conversacion)) continue;
                    if (mensaje["isDraft"]?.GetValue<bool>() ?? false) continue;
                    // Messages sent from the mailbox's own address are ignored, so the value kept
                    // is the last message received from someone else.
                    if (string.Equals(mensaje["from"]?["emailAddress"]?["address"]?.GetValue<string>()?.Trim(), propia, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!ultimos.TryGetValue(conversacion, out var previo) || fecha > previo)
                        ultimos[conversacion] = fecha;
                }
                string? siguiente = respuesta.Json?["@odata.nextLink"]?.GetValue<string>();
                // A next link is followed only if SiguienteValido accepts it. Otherwise paging
                // stops as if no pages remained.
                url = siguiente != null && SiguienteValido(siguiente, abierto) ? siguiente : null;
            }
            // The cut-off is returned only when a next link was still pending after the loop,
            // meaning pages were left unread.
            return (ultimos, url != null ? masViejo : null, null);
        }

        /// <summary>Borra los parámetros de mail que quedaron sin cuenta, deja sin aviso a los usuarios que ya no corresponden y devuelve los usuarios con cuentas que se renuevan solas.</summary>
        private async Task<List<int>> UsuariosConRenovacionAsync(string @alias, CancellationToken ct)
        {
            using var db = dbFactory.CreateDbContext(@alias);
            // && binds tighter than ||, so this matches AGML codes that have a Memo1 value, plus
            // every AGMO code.
            var codigos = await db.Parametros.AsNoTracking()
                .Where(x => x.Codigo.StartsWith("AGML") && x.Memo1 != null || x.Codigo.StartsWith("AGMO"))
                .Select(x => x.Codigo).ToListAsync(ct);
            var conCuentas = codigos.Where(c => c.StartsWith("AGML", StringComparison.Ordinal)).Select(IdDeCodigo).Where(u => u > 0).ToHashSet();
            // An AGMO code is orphaned when no matching AGML code with accounts exists for the
            // same user id.
            var huerfanas = codigos.Where(c => c.StartsWith("AGMO", StringComparison.Ordinal) && !conCuentas.Contains(IdDeCodigo(c))).ToList();
            if (huerfanas.Count > 0)
            {
                var parametros = db.Parametros;
                parametros.RemoveRange(await db.Parametros.Where(x => huerfanas.Contains(x.Codigo)).ToListAsync(ct));
                await db.SaveChangesAsync(ct);
                foreach (string codigo in huerfanas)
                    Memorias.TryRemove($"{@alias}|{IdDeCodigo(codigo)}", out _);
            }
            // Ids that do not fit in a short cannot match Usuarios.Numero. They are dropped here,
            // so they are never notified or returned.
            var numeros = conCuentas.Where(u => u <= short.MaxValue).Select(u => (short)u).ToList();
            var encontrados = await db.Usuarios.AsNoTracking()
                .Where(u => numeros.Contains(u.Numero) && u.Habili != true)
                .Select(u => u.Numero).ToListAsync(ct);
            // Users with accounts who were not found by the Habili filter have notices turned off,
            // but only if one of their accounts still has EnVivo entries.
            foreach (int usuario in numeros.Except(encontrados))
            {
                var guardado = await LeerAsync(@alias, usuario, false);
                if (guardado.Cuentas.Any(c => c.EnVivo.Count > 0))
                    await DejarSinAvisoAsync(@alias, usuario, ct);
            }
            var renovables = new List<int>();
            foreach (int usuario in encontrados)
            {
                var guardado = await LeerAsync(@alias, usuario, false);
                // A user is returned when at least one account has a renewal token and also has at
                // least one mailbox from BuzonesConAuto.
                if (guardado.Cuentas.Any(c => !string.IsNullOrEmpty(c.Tokens?.Renovar) && BuzonesConAuto(c).Any()))
                    renovables.Add(usuario);
            }
            return renovables;
        }
    }
}
