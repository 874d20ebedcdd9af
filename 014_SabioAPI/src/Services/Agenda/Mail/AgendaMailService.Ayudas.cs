using System.Net.Http;
using System.Text.Json.Nodes;
using MimeKit;
using QuataTia.DTOs.Agenda;

namespace SabioAPI.Services.Agenda.Mail;

public sealed partial class AgendaMailService : ServiceErrorBase, IAgendaMailService
{
    /// <summary>El dominio de una dirección (lo que sigue a la arroba), en minúsculas; vacío si no tiene.</summary>
    private static string Dominio(string direccion)
    {
        var arroba = (direccion ?? string.Empty).LastIndexOf('@');
        return arroba < 0 ? string.Empty : direccion[(arroba + 1)..].Trim().ToLowerInvariant();
    }

    /// <summary>El valor de un encabezado de una parte de Gmail (payload.headers), sin distinguir mayúsculas; null si no está.</summary>
    private static string? Encabezado(JsonNode? parte, string nombre)
        => (parte?["headers"]?.AsArray() ?? [])
            .FirstOrDefault(h => string.Equals(h?["name"]?.GetValue<string>(), nombre, StringComparison.OrdinalIgnoreCase))?["value"]?.GetValue<string>();

    /// <summary>Las direcciones de un encabezado From/To/Cc de Gmail; las que no se pueden leer se dejan afuera.</summary>
    private static List<MailDireccionDTO> DireccionesGmail(string? encabezado)
        => !string.IsNullOrWhiteSpace(encabezado) && InternetAddressList.TryParse(encabezado, out var lista)
            ? lista.Mailboxes.Select(x => new MailDireccionDTO { Direccion = x.Address, Nombre = x.Name }).ToList()
            : [];

    /// <summary>La dirección de un remitente, recortada; vacía si no hay.</summary>
    private static string EmailDe(MailDireccionDTO? de) => de?.Direccion?.Trim() ?? string.Empty;

    /// <summary>La dirección del buzón: la del compartido si es "cuenta|dirección"; si no, la de la cuenta conectada.</summary>
    private async Task<string> DireccionAsync(string buzon)
    {
        var partes = (buzon ?? string.Empty).Split('|', 2);
        if (partes.Length == 2) return partes[1];
        var (alias, usuario) = Contexto();
        return alias == null ? string.Empty
            : (await LeerAsync(alias, usuario)).Cuentas.FirstOrDefault(c => c.Id == partes[0])?.Direccion ?? string.Empty;
    }

    /// <summary>Una llamada a Graph que espera su lugar en <paramref name="turno"/>, para no pasar de tantas a la vez.</summary>
    private async Task<Respuesta> PedirEnTurnoAsync(SemaphoreSlim turno, Abierto b, HttpMethod metodo, string url, JsonNode? cuerpo, CancellationToken ct)
    {
        await turno.WaitAsync(ct);
        try { return await GraphAsync(b.Token, metodo, url, cuerpo, ct); }
        finally { turno.Release(); }
    }

    /// <summary>Los mensajes de una página de Graph, con el remitente en minúsculas; <paramref name="otros"/> dice si vienen de la bandeja Otros.</summary>
    private static IEnumerable<Revisado> Revisados(Respuesta r, bool otros)
        => ((r.Json?["value"] as JsonArray) ?? []).Where(v => v is not null).Select(v => new Revisado(
            v!["id"]?.GetValue<string>() ?? string.Empty,
            (v["from"]?["emailAddress"]?["address"]?.GetValue<string>() ?? string.Empty).Trim().ToLowerInvariant(),
            v["from"]?["emailAddress"]?["name"]?.GetValue<string>() ?? string.Empty,
            v["subject"]?.GetValue<string>() ?? string.Empty,
            v["isRead"]?.GetValue<bool>() ?? false,
            v["receivedDateTime"]?.GetValue<DateTime>().ToUniversalTime() ?? default,
            otros));

    /// <summary>Si la conversación de un envío tuvo después una respuesta de otro; null si Graph no contestó.</summary>
    private async Task<bool?> RespondidoAsync(Abierto b, Envio e, string propia, CancellationToken ct)
    {
        var r = await GraphAsync(b.Token, HttpMethod.Get, $"{b.Base}/messages?$filter={Uri.EscapeDataString("conversationId eq '" + e.Conversacion.Replace("'", "''") + "'")}"
            + "&$select=receivedDateTime,isDraft,from&$top=50", null, ct);
        if (!r.Ok) return null;
        var posterior = new RespuestaPosterior { e = e, propia = propia };
        return ((r.Json?["value"] as JsonArray) ?? []).Any(v => v is not null && posterior.EsRespuesta(v));
    }

    /// <summary>
    /// El último recibido de otros en cada conversación desde <paramref name="desde"/>. Se leen hasta MaxPaginasNovedades
    /// páginas: si quedan más, cubiertoDesde es la fecha más vieja que se llegó a ver. Si Graph falla, su respuesta vuelve en fuera.
    /// </summary>
    private async Task<(Dictionary<string, DateTime> Ultimas, DateTime? CubiertoDesde, Respuesta? Fuera)> UltimasRespuestasAsync(Abierto b, string desde, string propia, CancellationToken ct)
    {
        var ultimas = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        string? url = $"{b.Base}/messages?$filter={Uri.EscapeDataString("receivedDateTime ge " + desde)}&$orderby=receivedDateTime desc&$top=100&$select=conversationId,receivedDateTime,from,isDraft";
        DateTime? masVieja = null;
        for (var pagina = 0; url != null; pagina++)
        {
            if (pagina == MaxPaginasNovedades) return (ultimas, masVieja, null);
            var r = await GraphAsync(b.Token, HttpMethod.Get, url, null, ct);
            if (!r.Ok) return (ultimas, null, r);
            foreach (var v in (r.Json?["value"] as JsonArray) ?? [])
            {
                var conversacion = v?["conversationId"]?.GetValue<string>();
                var fecha = v?["receivedDateTime"]?.GetValue<DateTime>().ToUniversalTime();
                if (conversacion is null || fecha is null) continue;
                masVieja = fecha;
                if (v!["isDraft"]?.GetValue<bool>() == true
                    || string.Equals(v["from"]?["emailAddress"]?["address"]?.GetValue<string>()?.Trim(), propia, StringComparison.OrdinalIgnoreCase)) continue;
                if (!ultimas.TryGetValue(conversacion, out var ultima) || fecha > ultima) ultimas[conversacion] = fecha.Value;
            }
            url = r.Json?["@odata.nextLink"]?.GetValue<string>();
        }
        return (ultimas, null, null);
    }
}
