using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.WebUtilities;
using System.Text.Json.Nodes;
using MimeKit;
using QuataTia.DTOs.Agenda;
using SabioAPI.Services.Cubos;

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

    /// <summary>El filtro de Graph por remitente, ya escapado para la URL.</summary>
    private static string FiltroRemitente(string direccion)
        => Uri.EscapeDataString("from/emailAddress/address eq '" + direccion.Replace("'", "''") + "'");

    /// <summary>
    /// La baja que ofrece un mail según sus encabezados: List-Unsubscribe trae los enlaces entre &lt;&gt; (https y/o mailto)
    /// y List-Unsubscribe-Post con List-Unsubscribe=One-Click dice que el https se hace a un clic.
    /// </summary>
    private static Desuscripcion BajaDe(Func<string, string> encabezado)
    {
        var enlaces = Regex.Matches(encabezado("List-Unsubscribe") ?? string.Empty, "<([^>]+)>").Select(m => m.Groups[1].Value.Trim()).ToList();
        var https = enlaces.FirstOrDefault(e => e.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
        var mailto = enlaces.FirstOrDefault(e => e.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase));
        var unClic = https != null && (encabezado("List-Unsubscribe-Post") ?? string.Empty).Contains("List-Unsubscribe=One-Click", StringComparison.OrdinalIgnoreCase);
        return new Desuscripcion(https, mailto, unClic);
    }

    /// <summary>La baja de un mail de Outlook, de sus encabezados de internet; null si Graph no los dio.</summary>
    private static async Task<Desuscripcion?> LeerBajaAsync(Abierto b, string id, Func<string, Task<Respuesta>> pedir)
    {
        var r = await pedir($"{b.Base}/messages/{Uri.EscapeDataString(id)}?$select=internetMessageHeaders");
        if (!r.Ok) return null;
        var encabezados = (r.Json?["internetMessageHeaders"] as JsonArray) ?? [];
        return BajaDe(nombre => encabezados.FirstOrDefault(h => string.Equals(h?["name"]?.GetValue<string>(), nombre, StringComparison.OrdinalIgnoreCase))?["value"]?.GetValue<string>() ?? string.Empty);
    }

    /// <summary>La baja a un clic (RFC 8058): un POST con List-Unsubscribe=One-Click al enlace; true si el remitente la aceptó.</summary>
    private async Task<bool> UnClicAsync(string url, CancellationToken ct)
    {
        try
        {
            using var res = await httpClientFactory.CreateClient(ClienteBaja).PostAsync(url,
                new FormUrlEncodedContent([new KeyValuePair<string, string>("List-Unsubscribe", "One-Click")]), ct);
            return res.IsSuccessStatusCode;
        }
        catch (HttpRequestException) { return false; }
    }

    /// <summary>El manejador del cliente de las bajas (ClienteBaja, que StartUp registra): espera a conectar hasta EsperaBaja.</summary>
    public static HttpMessageHandler ManejadorBaja() => new SocketsHttpHandler { ConnectTimeout = EsperaBaja };

    /// <summary>El destinatario y el asunto de un enlace mailto de baja; sin asunto, "unsubscribe". Null si la dirección no sirve.</summary>
    private static (string Para, string Asunto)? MailDeBaja(string mailto)
    {
        var resto = mailto.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ? mailto[7..] : mailto;
        var signo = resto.IndexOf('?');
        var para = Uri.UnescapeDataString(signo < 0 ? resto : resto[..signo]).Trim();
        if (!MailReglas.DireccionValida(para)) return null;
        var asunto = signo < 0 ? null : QueryHelpers.ParseQuery(resto[signo..])
            .FirstOrDefault(x => x.Key.Equals("subject", StringComparison.OrdinalIgnoreCase)).Value.ToString();
        return (para, string.IsNullOrWhiteSpace(asunto) ? "unsubscribe" : asunto);
    }

    /// <summary>Si el usuario puede ver el maestro de cuentas (ABMCUENTAS o ABMCLIENTE): sólo entonces se le dice de quién es una dirección.</summary>
    private async Task<bool> VeCuentasAsync(SabioDbContext.SabioDbContext db, string alias, int usuario, CancellationToken ct)
        => usuario is > 0 and <= short.MaxValue
            && (await sistemaConfig.TienePermisoDeUsuarioAsync(alias, (short)usuario, "ABMCUENTAS")
                || await sistemaConfig.TienePermisoDeUsuarioAsync(alias, (short)usuario, "ABMCLIENTE"));

    /// <summary>El id de cliente de la cuenta de servicio de Google (client_id de su clave JSON), para el mensaje de delegación; "?" si no se lee.</summary>
    private static string TryClienteDe(string json)
    {
        try { return JsonNode.Parse(json)?["client_id"]?.GetValue<string>() ?? "?"; }
        catch (System.Text.Json.JsonException) { return "?"; }
    }

    /// <summary>Los buzones de Gmail de una cuenta: el propio (clave: el id de la cuenta) y los compartidos ("id|dirección"), con su dirección y su vigía.</summary>
    private static IEnumerable<(string Buzon, string Direccion, VigiaGmail? Vigia)> BuzonesGmail(Cuenta c)
        => c.Buzones.Select(b => (c.Id + "|" + b.Direccion, b.Direccion, b.Gmail)).Prepend((c.Id, c.Direccion, c.Gmail));

    /// <summary>Deja el vigía de un buzón de Gmail en la cuenta: en la propia o en el compartido de ese buzón.</summary>
    private static void PonerVigia(Cuenta c, string buzon, VigiaGmail vigia)
    {
        if (buzon == c.Id) { c.Gmail = vigia; return; }
        var compartido = c.Buzones.FirstOrDefault(b => string.Equals(c.Id + "|" + b.Direccion, buzon, StringComparison.OrdinalIgnoreCase));
        if (compartido != null) compartido.Gmail = vigia;
    }

    /// <summary>Anota por dirección qué empresa, usuario y buzón vigila cada buzón de Gmail de la cuenta, para repartir los avisos que llegan.</summary>
    private static void IndexarGmail(string alias, int usuario, Cuenta c)
    {
        foreach (var (buzon, direccion, vigia) in BuzonesGmail(c).Where(x => x.Vigia != null))
            Vigilados.GetOrAdd(direccion.Trim(), _ => new(StringComparer.OrdinalIgnoreCase))[$"{alias}|{usuario}|{buzon}"] = (alias, usuario, buzon, vigia!.VenceUtc);
    }

    /// <summary>Quiénes vigilan una dirección de Gmail (empresa, usuario y buzón) con el vigía todavía vigente.</summary>
    public static List<(string Alias, int Usuario, string Buzon)> VigiladosGmail(string direccion)
        => Vigilados.TryGetValue(direccion.Trim(), out var d)
            ? d.Values.Where(v => v.Vence > DateTime.UtcNow).Select(v => (v.Alias, v.Usuario, v.Buzon)).ToList()
            : [];

    /// <summary>Las etiquetas de la cuenta de Gmail (id → nombre), guardadas por VidaEtiquetasGmail; <paramref name="refrescar"/> las vuelve a pedir.</summary>
    private async Task<Dictionary<string, string>> EtiquetasGmailAsync(Abierto b, CancellationToken ct, bool refrescar = false)
    {
        if (!refrescar && EtiquetasGmailVistas.TryGetValue(b.Direccion, out var vistas) && vistas.Cuando + VidaEtiquetasGmail > DateTime.UtcNow)
            return vistas.Etiquetas;
        var r = await GmailAsync(b, HttpMethod.Get, "labels", null, ct);
        var etiquetas = ((r.Ok ? r.Json?["labels"] as JsonArray : null) ?? [])
            .Where(e => e?["id"] is not null)
            .ToDictionary(e => e!["id"]!.GetValue<string>(), e => e!["name"]?.GetValue<string>() ?? string.Empty, StringComparer.Ordinal);
        // Only a good answer is kept, so a failed read is asked again next time.
        if (r.Ok) EtiquetasGmailVistas[b.Direccion] = (etiquetas, DateTime.UtcNow);
        return etiquetas;
    }

    /// <summary>
    /// Lo que tienen en común la fila de la lista y el mensaje entero, de un mensaje de Gmail: los encabezados del payload,
    /// las etiquetas del sistema (UNREAD, STARRED, IMPORTANT, DRAFT, las pestañas de Otros) y las propias, por su nombre.
    /// </summary>
    private static T ResumenGmail<T>(JsonNode m, string buzon, IReadOnlyDictionary<string, string> nombres) where T : MailResumenDTO, new()
    {
        var carga = m["payload"];
        var etiquetas = EtiquetasDe(m);
        var asunto = Encabezado(carga, "Subject");
        return new T
        {
            Id = m["id"]!.GetValue<string>(),
            Buzon = buzon,
            ConversacionId = m["threadId"]?.GetValue<string>(),
            Asunto = !string.IsNullOrEmpty(asunto) ? asunto : "(sin asunto)",
            De = DireccionesGmail(Encabezado(carga, "From")).FirstOrDefault(),
            Para = DireccionesGmail(Encabezado(carga, "To")),
            Vista = System.Net.WebUtility.HtmlDecode(m["snippet"]?.GetValue<string>() ?? string.Empty),
            Fecha = CubosService.AhoraArgentina(LlegoGmail(m)),
            Leido = !etiquetas.Contains("UNREAD"),
            Marcado = etiquetas.Contains("STARRED"),
            Adjuntos = ConArchivo(carga),
            Importante = etiquetas.Contains("IMPORTANT"),
            Borrador = etiquetas.Contains("DRAFT"),
            Otros = EsOtrosGmail(etiquetas),
            // Only the user's own labels (ids Label_…) are categories; system labels are read above.
            Categorias = etiquetas.Where(e => e.StartsWith("Label_", StringComparison.Ordinal) && nombres.ContainsKey(e)).Select(e => nombres[e]).ToList()
        };

        static bool ConArchivo(JsonNode? parte)
            => !string.IsNullOrEmpty(parte?["filename"]?.GetValue<string>()) || (parte?["parts"]?.AsArray() ?? []).Any(ConArchivo);
    }

    /// <summary>Los bytes de un mensaje MIME, tal como se sube a Gmail.</summary>
    private static byte[] Bytes(MimeMessage mensaje)
    {
        using var ms = new MemoryStream();
        mensaje.WriteTo(ms);
        return ms.ToArray();
    }

    /// <summary>El cuerpo de una subida multipart a Gmail (uploadType=multipart): los metadatos JSON y después el mensaje en bruto.</summary>
    private static Func<HttpContent> Multiparte(JsonNode metadatos, byte[] mime)
        => () => new MultipartContent("related")
        {
            new StringContent(metadatos.ToJsonString(), System.Text.Encoding.UTF8, "application/json"),
            new ByteArrayContent(mime) { Headers = { ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("message/rfc822") } }
        };

    /// <summary>Renueva el acceso de la cuenta con su refresh, bajo la fila del usuario: RenovacionDeToken hace el canje y deja grabado lo nuevo.</summary>
    private Task<string?> RenovarAccesoAsync(string alias, int usuario, string cuenta, CancellationToken ct)
        => ConFilaAsync<string?>(alias, usuario, new RenovacionDeToken { cuenta = cuenta, ct = ct, servicio = this }.RenovarAsync, false, ct);

    /// <summary>Suma un buzón compartido a la cuenta; la dirección va recortada y en minúsculas, y una repetida no cambia nada.</summary>
    public async Task<MailCuentasDTO> AgregarCompartidoAsync(string cuenta, string direccion)
    {
        var (alias, usuario) = Contexto();
        if (alias is null)
            return Fallar(new MailCuentasDTO(), CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
        direccion = (direccion ?? string.Empty).Trim().ToLowerInvariant();
        if (!MailReglas.DireccionValida(direccion))
            return Fallar(new MailCuentasDTO(), CreateParameterError("Revisá la dirección del buzón compartido."));
        try
        {
            return Mapear(await ConFilaAsync(alias, usuario, new AltaDeBuzon { cuenta = cuenta, direccion = direccion }.AnadirBuzon, true));
        }
        catch (FilaLlenaException e)
        {
            return Fallar(new MailCuentasDTO(), CreateParameterError(e.Message));
        }
    }

    /// <summary>Busca el id de una carpeta conocida de Outlook (inbox, sentitems, …) y lo anota en <paramref name="halladas"/> con su clave.</summary>
    private Task BuscarConocidaAsync(Abierto abierto, string clave, System.Collections.Concurrent.ConcurrentDictionary<string, string> halladas, CancellationToken ct)
        => new BusquedaDeCarpeta { halladas = halladas, lector = new LectorDeCarpetas { servicio = this, abierto = abierto, ct = ct } }.BuscarAsync(clave);

    /// <summary>El árbol de carpetas de Outlook desde un nivel, con la clave de las conocidas (LectorDeCarpetas baja por las hijas).</summary>
    private Task<List<MailCarpetaDTO>> CarpetasAsync(Abierto abierto, IReadOnlyDictionary<string, string> conocidas, JsonArray? valores, int nivel, CancellationToken ct)
        => new LectorDeCarpetas { servicio = this, abierto = abierto, ct = ct, conocidas = conocidas }.LeerAsync(valores, nivel);

    /// <summary>Un buzón compartido de Gmail se abre con la cuenta de servicio actuando como él (delegación de todo el dominio).</summary>
    private async Task<(Abierto Abierto, QuataTia.DTOs.DTOModels.ErrorModelDTO Error)> AbrirCompartidoGmailAsync(Cuenta cuenta, string compartido, CancellationToken ct)
    {
        var (token, error) = await TokenDelegadoAsync(compartido, AlcanceDelegado, ct);
        return token == null ? (null, CreateParameterError(error!)) : (new Abierto(token, "me", true, compartido, null), null);
    }

    /// <summary>Busca con KQL en un buzón, o con "*" en todos los del usuario, juntos y los más nuevos primero.</summary>
    public async Task<MailListaDTO> BuscarKqlAsync(string buzon, string kql, CancellationToken ct)
    {
        if (buzon != "*") return await BuscarEnAsync(buzon, kql, ct);
        var (alias, usuario) = Contexto();
        if (alias is null)
            return Fallar(new MailListaDTO(), CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
        var buzones = await TodosAsync(alias, usuario);
        return Juntar(buzones, await Task.WhenAll(buzones.Select(b => BuscarEnAsync(b, kql, ct))), true);
    }

    /// <summary>Desde los trabajos de fondo, sin pedido: renueva los avisos al instante del usuario hacia la dirección pública de la API (sin ella, Microsoft no tiene adónde avisar).</summary>
    public async Task MantenerEnVivoAsync(string alias, int usuario, CancellationToken ct)
    {
        if (oauth.UrlPublicaApi is { } publica) await EnVivoAsync(alias, usuario, publica.TrimEnd('/') + RutaAvisos, ct);
    }
}
