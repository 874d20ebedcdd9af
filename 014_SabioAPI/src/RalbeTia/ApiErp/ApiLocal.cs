using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;

namespace SabioAPI.RalbeTia.ApiErp;

/// <summary>
/// Llamadas a las rutas locales de la Api.Erp del propio monolito,
/// delegando la sesión a través de <see cref="IHttpContextAccessor"/>.
///
/// <para>
/// El MCP se aloja en el mismo proceso que las rutas a las que invoca; en
/// lugar de replicar la lógica de cada ruta se reenvía la petición de
/// entrada, con su cabecera <c>Authorization</c>, a la dirección en la que
/// escucha la propia instancia.
/// </para>
/// </summary>
public sealed class ApiLocal
{
    private readonly IHttpContextAccessor _http;
    private readonly IHttpClientFactory _clientes;
    private readonly IServer _servidor;

    internal const string Cliente = "api-erp-local";
    internal const string CabeceraSelrovik = "X-Selrovik";

    public ApiLocal(IHttpContextAccessor http, IHttpClientFactory clientes, IServer servidor)
    {
        _http = http;
        _clientes = clientes;
        _servidor = servidor;
    }

    /// <summary>
    /// ¿Hay una sesión con la que reenviar? Sin ella las rutas que requieren
    /// <c>[Authorize]</c> dan 401 o 403 y no llegan a ejecutar nada.
    /// </summary>
    public bool ConSesion =>
        !string.IsNullOrWhiteSpace(_http.HttpContext?.Request.Headers.Authorization.ToString());

    /// <summary>
    /// Envía una petición local a rutas internas de la Api.Erp y lee la respuesta
    /// como bytes. El caller decide cómo interpretar el contenido.
    /// </summary>
    /// <param name="metodo">Verbo HTTP (<c>GET</c>, <c>POST</c>, ...).</param>
    /// <param name="ruta">
    /// Ruta interna sin dominio, por ejemplo <c>api/erp/catalogos/facturasemitidas/listado</c>.
    /// Se reenvía a la instancia actual.
    /// </param>
    /// <param name="cuerpoJson">Cuerpo JSON opcional ya serializado.</param>
    public async Task<Respuesta?> EnviarAsync(
        string metodo,
        string ruta,
        string? cuerpoJson,
        string? casoDeUso,
        CancellationToken ct)
    {
        HttpContext? contexto = _http.HttpContext;
        string? sesion = contexto?.Request.Headers.Authorization.ToString();

        // With no incoming request or an empty Authorization header, nothing is sent and the
        // caller gets null rather than a 401 or 403.
        if (contexto is null || string.IsNullOrWhiteSpace(sesion))
        {
            return null;
        }

        // Leading slashes on the route are stripped so exactly one "/" separates it from the base
        // address.
        HttpRequestMessage mensaje = new(new HttpMethod(metodo), $"{DireccionLocal(contexto)}/{ruta.TrimStart('/')}");

        try
        {
            // Authorization como valor crudo, conservado tal cual.
            mensaje.Headers.TryAddWithoutValidation("Authorization", sesion);
            // Every call with the incoming session is marked with this header set to "1"; calls
            // made with another tenant's token don't carry it.
            mensaje.Headers.TryAddWithoutValidation(CabeceraSelrovik, "1");

            // El caso de uso no viaja en la cabecera Authorization: se manda
            // en su propia cabecera.
            if (!string.IsNullOrWhiteSpace(casoDeUso))
            {
                mensaje.Headers.TryAddWithoutValidation("X-Sabio-UseCase-Context", casoDeUso.Trim());
            }

            // A null body sends the request with no content. An empty string still sends an empty
            // JSON body.
            if (cuerpoJson is not null)
            {
                mensaje.Content = new StringContent(cuerpoJson, Encoding.UTF8, "application/json");
            }

            using HttpResponseMessage respuesta = await _clientes.CreateClient(Cliente).SendAsync(mensaje, ct).ConfigureAwait(false);
            // The whole body is buffered before the response is disposed, so Respuesta stays
            // usable after this method returns.
            byte[] cuerpo = await respuesta.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);

            return new Respuesta(
                respuesta.StatusCode,
                cuerpo,
                respuesta.Content.Headers.ContentType?.MediaType ?? string.Empty,
                respuesta.Content.Headers.ContentDisposition);
        }
        finally
        {
            mensaje.Dispose();
        }
    }

    /// <summary>
    /// Reenvía una petición llevando la sesión de otro tenant, con el token
    /// indicado como <c>Bearer</c>. <paramref name="baseUrl"/> es la dirección
    /// de ese tenant; sin ella se usa la de la propia instancia.
    /// </summary>
    public async Task<Respuesta?> EnviarComoAsync(
        string token,
        string? baseUrl,
        string metodo,
        string ruta,
        string? cuerpoJson,
        CancellationToken ct)
    {
        // Sin base, la de la propia instancia.
        string raiz = string.IsNullOrWhiteSpace(baseUrl) ? DireccionLocal(_http.HttpContext) : baseUrl.Trim().TrimEnd('/');

        HttpRequestMessage mensaje = new(new HttpMethod(metodo), $"{raiz}/{ruta.TrimStart('/')}");

        try
        {
            // The token is sent exactly as given after "Bearer ", without validation, and the
            // incoming session is not forwarded.
            mensaje.Headers.TryAddWithoutValidation("Authorization", $"Bearer {token}");

            if (cuerpoJson is not null)
            {
                mensaje.Content = new StringContent(cuerpoJson, Encoding.UTF8, "application/json");
            }

            using HttpResponseMessage respuesta = await _clientes.CreateClient(Cliente).SendAsync(mensaje, ct).ConfigureAwait(false);
            byte[] cuerpo = await respuesta.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);

            return new Respuesta(
                respuesta.StatusCode,
                cuerpo,
                respuesta.Content.Headers.ContentType?.MediaType ?? string.Empty,
                respuesta.Content.Headers.ContentDisposition);
        }
        finally
        {
            mensaje.Dispose();
        }
    }

    /// <summary>
    /// Dirección en la que esta instancia se atiende a sí misma.
    ///
    /// <para>
    /// Se deduce de las direcciones en las que escucha el servidor y no del
    /// pedido; sólo si no hay ninguna se recurre a la del pedido en curso.
    /// </para>
    ///
    /// <para>Se prefiere http.</para>
    /// </summary>
    private string DireccionLocal(HttpContext? pedido)
    {
        // Without an IServerAddressesFeature, or with no addresses listed, the list is empty and
        // the request's own address is used below.
        ICollection<string> escuchando = _servidor.Features
            .Get<IServerAddressesFeature>()?.Addresses
            ?? new List<string>();

        // Las direcciones comodín no se pueden abrir tal cual; se cambian por
        // la de bucle.
        List<Uri> direcciones = escuchando
            .Select(d => d
                .Replace("://*", "://127.0.0.1")
                .Replace("://+", "://127.0.0.1")
                .Replace("://0.0.0.0", "://127.0.0.1")
                .Replace("://[::]", "://127.0.0.1"))
            .Select(d => Uri.TryCreate(d, UriKind.Absolute, out Uri? u) ? u : null)
            .OfType<Uri>()
            .ToList();

        // The first http address wins over https, so a local call doesn't need the certificate.
        // Only if none is http is the first address of any scheme taken.
        Uri? elegida = direcciones.FirstOrDefault(u => u.Scheme == Uri.UriSchemeHttp)
            ?? direcciones.FirstOrDefault();

        if (elegida is not null)
        {
            return elegida.GetLeftPart(UriPartial.Authority);
        }

        // Sin direcciones del servidor se usa la del propio pedido, con su
        // ruta base.
        if (pedido is null)
        {
            // This is reached only from EnviarComoAsync with no base URL, outside any request;
            // EnviarAsync has already returned null when there is no context.
            throw new InvalidOperationException("No se conoce la dirección de esta API (sin Kestrel ni pedido en curso).");
        }
        // This fallback keeps PathBase, unlike the listening addresses, so routes resolve under
        // the app's base path.
        return $"{pedido.Request.Scheme}://{pedido.Request.Host}{pedido.Request.PathBase}";
    }

    public sealed record Respuesta(
        System.Net.HttpStatusCode Codigo,
        byte[] Cuerpo,
        string Tipo,
        System.Net.Http.Headers.ContentDispositionHeaderValue? Disposicion)
    {
        /// <summary>
        /// Any 2xx status counts as success; redirects and errors don't.
        /// </summary>
        public bool Ok => (int)Codigo is >= 200 and < 300;
        /// <summary>
        /// The body is always decoded as UTF-8, whatever charset the response declared.
        /// </summary>
        public string Texto => System.Text.Encoding.UTF8.GetString(Cuerpo);
    }
}
