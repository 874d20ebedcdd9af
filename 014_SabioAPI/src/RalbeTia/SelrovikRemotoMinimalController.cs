using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services.Configuration;
using SabioAPI.SabioIA.Services.Empresas;
using RalbeTia.Sdk.Configuration;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.RalbeTia;
using System.Linq;

namespace SabioAPI.RalbeTia;

/// <summary>
/// La central del Selrovik: lo que los servidores-Sabio de los coworkers le
/// pueden preguntar. En minimal apis.
/// </summary>
public static class SelrovikRemotoMinimalController
{
    public const string RutaValidar = "ralbetia/remoto/validar";
    public const string RutaModelo = "ralbetia/remoto/modelo";
    public const string ClienteModelo = "selrovik-modelo-central";

    public static void Map(WebApplication app)
    {
        app.MapPost("/ralbetia/remoto/pase", EmitirPase)
            .WithTags("RalbeTia");

        app.MapPost("/ralbetia/remoto/pase/aceptado", PaseAceptado)
            .WithTags("RalbeTia");

        app.MapPost("/" + RutaValidar, Validar)
            .WithTags("RalbeTia");

        // Anonymous on purpose: the only credential here is the pass in x-api-key, checked first
        // thing in the handler.
        app.MapPost("/" + RutaModelo + "/v1/messages", PasarAlModeloAsync)
            .AllowAnonymous()
            .WithTags("RalbeTia");
    }

    private static string Normalizar(string url) =>
        (url ?? string.Empty).Trim().TrimEnd('/').ToLowerInvariant();

    /// <summary>Los encabezados que el SDK de Anthropic manda y el pedido necesita.</summary>
    private static readonly string[] EncabezadosDelPedido =
    [
        "anthropic-version",
        "anthropic-beta",
        "accept",
    ];

    /// <summary>El tope del cuerpo del pedido al modelo: 64 MB.</summary>
    private const long TopeCuerpo = 64L * 1024 * 1024;

    /// <summary>
    /// El proxy del modelo: la central recibe un pedido del modelo tal cual
    /// lo entendería Anthropic, firmado con un pase en su cabecera, y lo
    /// resuelve con la clave que ella tiene. Los Sabios de los coworkers no
    /// ven la clave nunca: esta capa solo mira que el pase valga y reenvía
    /// cuerpo, cabeceras y respuesta tal cual salieron.
    /// </summary>
    /// <remarks>
    /// Sin [Authorize]: el pase es el permiso.
    /// </remarks>
    private static async Task PasarAlModeloAsync(
        HttpContext contexto,
        [FromServices] PasesDeSelrovik pases,
        [FromServices] IaEmpresaConfig ia,
        [FromServices] IHttpClientFactory httpClients,
        [FromServices] Microsoft.Extensions.Options.IOptions<RalbeTiaOptions> agentes)
    {
        // The pass travels in x-api-key, the same header the Anthropic SDK uses, so a remote
        // server can point its SDK here unchanged; this value is never forwarded upstream.
        if (!pases.Vale(contexto.Request.Headers["x-api-key"].ToString()))
        {
            await ContestarErrorAsync(contexto, 401,
                "authentication_error", "El pase de la central no vale o venció.");
            return;
        }

        // Checked before reading the body, so a central without its own Anthropic key answers 503
        // without buffering up to 64 MB.
        if (!ia.TieneAnthropicPropia("seldetia"))
        {
            await ContestarErrorAsync(contexto, 503,
                "api_error", "La central no tiene clave de Anthropic.");
            return;
        }

        // El tope de subida se levanta para este pedido: un trabajador con
        // muchos archivos adjuntos no quiere pedirle permiso a nadie.
        if (contexto.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } tope)
        {
            // Must run before the body is read; once reading starts the feature turns read-only
            // and the server default limit would apply.
            tope.MaxRequestBodySize = TopeCuerpo;
        }

        // Leemos todo el cuerpo de la petición antes de pedirle nada al
        // cliente: el `HttpRequestMessage` necesita un contenido completo y
        // además así el pedido entra entero (un cuerpo streamado todavía no
        // tendría tamaño conocido para encabezados como `content-length`).
        using var recibido = new MemoryStream();
        // Whole body in memory: a 64 MB request means a 64 MB buffer plus a second copy from
        // ToArray.
        await contexto.Request.Body.CopyToAsync(recibido, contexto.RequestAborted);

        using var pedido = new HttpRequestMessage(
            HttpMethod.Post, agentes.Value.AnthropicBaseUrl.TrimEnd('/') + "/v1/messages");
        pedido.Content = new ByteArrayContent(recibido.ToArray());

        // Only these headers pass; authorization, host and the incoming x-api-key are left out, so
        // the pass never reaches Anthropic.
        foreach (var encabezado in EncabezadosDelPedido)
        {
            if (contexto.Request.Headers.TryGetValue(encabezado, out var valor))
            {
                // Without validation because anthropic-beta may hold comma-separated lists the
                // typed parser could reject.
                pedido.Headers.TryAddWithoutValidation(encabezado, valor.ToString());
            }
        }

        // `Content-Type` y `Content-Encoding` van con el cuerpo, no con las
        // cabeceras del pedido, y solo si llegan con valor.
        var tipo = contexto.Request.ContentType;
        if (!string.IsNullOrEmpty(tipo))
        {
            // Content-Type belongs to the content headers; adding it to pedido.Headers would
            // throw.
            pedido.Content.Headers.TryAddWithoutValidation("Content-Type", tipo);
        }

        var codificacion = contexto.Request.Headers.ContentEncoding.ToString();
        if (!string.IsNullOrEmpty(codificacion))
        {
            pedido.Content.Headers.TryAddWithoutValidation("Content-Encoding", codificacion);
        }

        // La clave de Anthropic la pone la central.
        pedido.Headers.TryAddWithoutValidation("x-api-key", ia.AnthropicApiKey("seldetia"));

        var cliente = httpClients.CreateClient(ClienteModelo);
        // ResponseHeadersRead returns as soon as headers arrive, so streamed events can be relayed
        // before the model finishes.
        using var respuesta = await cliente.SendAsync(
            pedido,
            HttpCompletionOption.ResponseHeadersRead,
            contexto.RequestAborted);

        // Se arman el estado y los encabezados de la respuesta antes de
        // escribir su cuerpo: una vez empezado, ya no se pueden cambiar.
        contexto.Response.StatusCode = (int)respuesta.StatusCode;

        // Content-Type is copied so text/event-stream reaches the client and its SDK parses the
        // stream.
        var tipoRespuesta = respuesta.Content.Headers.ContentType;
        if (tipoRespuesta is not null)
        {
            contexto.Response.ContentType = tipoRespuesta.ToString();
        }

        // De los encabezados de la respuesta solo se copia `retry-after`.
        if (respuesta.Headers.TryGetValues("retry-after", out var pausa))
        {
            contexto.Response.Headers["retry-after"] = pausa.ToArray();
        }

        // Sin búfer: la respuesta del modelo llega en stream y se pasa a
        // medida que llega.
        var bufferEnLinea = contexto.Features.Get<IHttpResponseBodyFeature>();
        // With buffering on, server-sent events would pile up and arrive late or all at once.
        bufferEnLinea?.DisableBuffering();

        // Y el cuerpo raw: la respuesta hay que pasarla trozo por trozo,
        // sin reparsear nada.
        await using var cuerpo = await respuesta.Content.ReadAsStreamAsync(contexto.RequestAborted);
        var buffer = new byte[16 * 1024];
        int leidos;
        while ((leidos = await cuerpo.ReadAsync(buffer, contexto.RequestAborted)) > 0)
        {
            await contexto.Response.Body.WriteAsync(buffer.AsMemory(0, leidos), contexto.RequestAborted);
            // Flushing every chunk keeps the stream live; the 16 KB buffer only caps each write.
            await contexto.Response.Body.FlushAsync(contexto.RequestAborted);
        }
    }

    private static Task ContestarErrorAsync(
        HttpContext contexto, int estado, string tipo, string mensaje)
    {
        contexto.Response.StatusCode = estado;
        // Same error shape as Anthropic, {error:{type,message}}, so the remote SDK reports it as
        // an API error.
        return contexto.Response.WriteAsJsonAsync(new { error = new { type = tipo, message = mensaje } });
    }

    /// <summary>
    /// Le da al supervisor un pase a nombre de un servidor que se anunció
    /// con la empresa del pedido. Solo un <c>supervisor</c> lo pide.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    private static IResult EmitirPase(
        [FromBody] AgentPaseRemotoRequestDTO pedido,
        HttpContext contexto,
        [FromServices] ConfiguracionRemotaCentral central,
        [FromServices] PasesDeSelrovik pases)
    {
        // Bearer only authenticates; Puede decides the role, and a refusal is 403, not 401.
        if (!ConfiguracionServidorService.Puede(contexto.User))
        {
            return Results.Json(
                new { error = "Sólo un supervisor de Sabio trabaja en otro servidor." },
                statusCode: StatusCodes.Status403Forbidden);
        }

        var url = Normalizar(pedido.Url);
        // Only servers announced with the requested alias, compared trimmed and case-insensitive,
        // so a pass never names a server outside that company.
        var anunciados = central.Listado().Servidores
            .Where(s => s.Empresas.Any(e =>
                string.Equals(e.Alias?.Trim(), pedido.Alias?.Trim(),
                    StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // El servidor por su id, y si no, por la url con la que se
        // anunció: el id y la url se pueden confundir, y no importa cuál
        // de los dos llegue.
        var servidor = anunciados.FirstOrDefault(s =>
                           string.Equals(s.Id, pedido.ServidorId?.Trim(),
                               StringComparison.OrdinalIgnoreCase))
                       ?? anunciados.FirstOrDefault(s =>
                           Normalizar(s.UrlVerificada) == url)
                       ?? anunciados.FirstOrDefault(s =>
                           Normalizar(s.UrlPublica) == url);

        return servidor is null
            ? Results.NotFound(new
            {
                error = "Ese servidor no se anunció con esa empresa."
            })
            : Results.Ok(pases.Emitir(servidor.Id, pedido.Alias));
    }

    /// <summary>
    /// Le dice al supervisor si el servidor remoto ya comprobó su pase.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    private static IResult PaseAceptado(
        [FromBody] AgentPaseAceptadoRequestDTO pedido,
        HttpContext contexto,
        [FromServices] PasesDeSelrovik pases)
    {
        if (!ConfiguracionServidorService.Puede(contexto.User))
        {
            return Results.Json(
                new { error = "Sólo un supervisor de Sabio trabaja en otro servidor." },
                statusCode: StatusCodes.Status403Forbidden);
        }

        // Lets the supervisor poll until the remote server has redeemed the pass through Validar.
        return Results.Ok(new AgentPaseAceptadoDTO { Aceptado = pases.FueComprobado(pedido.Pase) });
    }

    /// <summary>
    /// El servidor remoto, con su id y su llave, comprueba un pase y sabe
    /// cuándo vence.
    /// </summary>
    [AllowAnonymous]
    private static IResult Validar(
        [FromBody] AgentPaseValidarRequestDTO pedido,
        [FromServices] ConfiguracionRemotaCentral central,
        [FromServices] PasesDeSelrovik pases)
    {
        // The remote server first proves itself with id and key; only then is the pass checked
        // against that same id and alias. Any failure gives 200 with Ok=false, saying nothing of
        // which check failed.
        if (central.Reconoce(pedido.Id, pedido.Llave)
            && pases.ComprobarEn(pedido.Pase, pedido.Id, pedido.Alias) is { } vence)
        {
            return Results.Ok(new AgentPaseValidadoDTO { Ok = true, Vence = vence });
        }

        return Results.Ok(new AgentPaseValidadoDTO { Ok = false });
    }
}
