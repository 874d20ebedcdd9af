/*
 * Handles the return from Microsoft's mail permission request: it exchanges the authorization code
 * for tokens, asks Graph for the account's address, and stores the connection as pending
 * confirmation. Requests flagged for Google are handed to the Google return, and every outcome
 * becomes an AgendaVideoVuelta.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using QuataTia.DTOs.Agenda;

namespace SabioAPI.Services.Agenda.Mail
{
    public sealed partial class AgendaMailService : ServiceErrorBase, IAgendaMailService
    {
        /// <summary>
        /// La vuelta del permiso de Microsoft: canjea el código, pregunta a Graph qué cuenta es y deja la
        /// conexión pendiente de confirmar. Si el pedido había salido para Google, la atiende la vuelta de Google.
        /// </summary>
        public async Task<AgendaVideoVuelta> VolverAsync(JsonObject datos, string urlApi, string? error, string? code, string? state)
        {
            // The return URL is worked out first so that every reply, including the early
            // failures, carries it.
            string volver = oauth.Vuelta(datos["v"]?.GetValue<string>(), urlApi);
            // A reported error or an empty code both count as the user denying permission.
            if (!string.IsNullOrWhiteSpace(error) || string.IsNullOrWhiteSpace(code))
                return new AgendaVideoVuelta(false, "No se conectó el mail: no se dio el permiso.", volver, null, true, null);
            string app = datos["a"]!.GetValue<string>();
            int usuario = datos["u"]!.GetValue<int>();
            // The "s" flag (false when absent) selects the scope through Alcance and is stored on
            // the connection.
            bool escribir = datos["s"]?.GetValue<bool>() ?? false;
            if (datos["g"]?.GetValue<bool>() ?? false)
                return await VolverGoogleAsync(app, usuario, code, state, volver, urlApi);

            // The code_verifier comes from state, so the exchange only succeeds with the same
            // state value used when the request was sent.
            try
            {
                (AgendaOAuthTokens? tokens, string motivo) = await oauth.CanjearMicrosoftAsync(new Dictionary<string, string>
                {
                    ["grant_type"] = "authorization_code",
                    ["code"] = code,
                    ["redirect_uri"] = oauth.RedireccionMicrosoft(urlApi),
                    ["code_verifier"] = oauth.Verificador(state)
                }, Alcance(escribir), null, default);
                if (tokens == null)
                    return new AgendaVideoVuelta(false, "Microsoft no aceptó la conexión: " + motivo + ".", volver, null, true, null);

                Respuesta yo = await GraphAsync(tokens.Acceso, HttpMethod.Get, "me?$select=displayName,mail,userPrincipalName", null, CancellationToken.None, false, false, false);
                // The "mail" field is preferred, falling back to userPrincipalName, and the result
                // is trimmed.
                string? direccion = (yo.Json?["mail"]?.GetValue<string>() ?? yo.Json?["userPrincipalName"]?.GetValue<string>())?.Trim();
                if (string.IsNullOrEmpty(direccion))
                    return new AgendaVideoVuelta(false, "Microsoft no dijo qué cuenta es. Probá de nuevo.", volver, null, true, null);

                string? nombre = yo.Json?["displayName"]?.GetValue<string>();
                // The account is not yet active: the returned key goes back in the reply so a
                // later step can confirm it.
                string pendiente = AgendaOAuth.GuardarConexionPendiente(new AgendaConexionPendiente(app, usuario, "mail", new ConexionMail(direccion, nombre, tokens, escribir, false)));
                return new AgendaVideoVuelta(true, "Microsoft dio el permiso para " + direccion + ".", volver, null, true, pendiente);
            }
            catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException)
            {
                // Only HTTP, JSON and cancellation errors become a friendly reply; any other
                // exception propagates.
                Registrar(e, "conectar una cuenta de mail");
                return new AgendaVideoVuelta(false, "No se pudo hablar con Microsoft. Probá de nuevo en un rato.", volver, null, true, null);
            }
        }
    }
}
