/*
 * Nested types that carry subscription state, paging cursors, HTTP replies, opened connections and
 * sent messages between the mail service's methods. They hold data only, apart from a success
 * check on replies and a concurrency limiter.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Caching.Memory;
using MimeKit;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.Agenda.Mail;

public sealed partial class AgendaMailService : ServiceErrorBase, IAgendaMailService
{

    private sealed class Suscripcion
    {
        public string Id { get; set; } = string.Empty;
        public string Secreto { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        public string? Buzon { get; set; }
        /// <summary>
        /// Unless assigned, this holds DateTime.MinValue.
        /// </summary>
        public DateTime VenceUtc { get; set; }
    }

    private sealed record CursorBuzon(string? Pagina, int Vistos);

    private sealed class TurnoGraph
    {
        /// <summary>
        /// The initial and maximum counts are both 4, so at most four callers hold a slot at once
        /// and a fifth waits until one is released.
        /// </summary>
        public SemaphoreSlim Lugares { get; } = new(4, 4);
        /// <summary>
        /// This is a field rather than a property, so it can be passed by ref, for example to
        /// Interlocked.
        /// </summary>
        public int Usos;
    }

    private sealed partial record ConexionMail
    {
        public AgendaOAuthTokens? Tokens { get; init; } = Tokens;
        public bool Compartidos { get; init; } = Compartidos;
        public bool Google { get; init; } = Google;
    }

    private sealed record Respuesta(HttpStatusCode Codigo, JsonNode? Json, string Texto, byte[]? Bytes = null)
    {
        /// <summary>
        /// Any 2xx code counts as success: 200 and 204 give true, while 199 and 300 give false.
        /// </summary>
        public bool Ok => (int)Codigo is >= 200 and < 300;
    }

    private sealed record Abierto(
        string Token,
        string Base,
        bool Google = false,
        string Direccion = "",
        string? Nombre = null);

    private sealed record PaginaGmail(string? Etiqueta, string Consulta, bool ConPapelera, string? Pagina);

    private sealed partial record OriginalGmail(MimeMessage Mime, string Hilo, ErrorModelDTO? Error);

    private sealed record CambioSuscripcion(string Cuenta, string Buzon, Suscripcion Nueva);

    private sealed record Envio(MailResumenDTO Mensaje, string Conversacion, DateTime Enviado);

}
