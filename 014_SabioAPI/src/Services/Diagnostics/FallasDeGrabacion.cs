using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Comunes;

namespace SabioAPI.Services.Diagnostics;

/// <summary>
/// Anota en el registro de eventos de la empresa cada grabación (POST, PUT,
/// PATCH o DELETE) que termina en error: el código, el motivo tomado de la
/// excepción o de la respuesta y, si el pedido es un JSON acotado, sus datos
/// sin los campos sensibles.
/// </summary>
public sealed partial class FallasDeGrabacion
{
    private readonly RequestDelegate _next;
    private readonly EventosEnLogs _eventos;

    /// <summary>
    /// Tope del pedido que se relee para anotar sus datos.
    /// </summary>
    private const int MaxPedido = 256 * 1024;

    /// <summary>
    /// Tope del comienzo de la respuesta que se guarda para sacar el motivo.
    /// </summary>
    private const int MaxRespuesta = 16 * 1024;

    public FallasDeGrabacion(RequestDelegate next, EventosEnLogs eventos) { _next = next; _eventos = eventos; }

    public async Task InvokeAsync(HttpContext context)
    {
        // Reads that don't write, and writes with no company from EventosEnLogs.Interno, pass
        // through untouched: no buffering and no response copy.
        if (!EsGrabacion(context.Request) || EventosEnLogs.Interno(context) is not { } empresa)
        {
            await _next(context);
            return;
        }

        var (alias, usuario) = empresa;
        // Only a JSON body with a declared length between 1 byte and 256 KB is buffered to be
        // reread. A chunked body, with no ContentLength, is never reread, so its data is left out.
        var lenta = context.Request.ContentLength is > 0 and <= MaxPedido
            && context.Request.ContentType?.Contains("json", StringComparison.OrdinalIgnoreCase) == true;
        if (lenta)
        {
            // Para poder releer el pedido después de atenderlo.
            context.Request.EnableBuffering();
        }

        var original = context.Response.Body;
        var verRespuesta = new CopiaDelPrincipio(original, MaxRespuesta);
        // Swapped before calling the pipeline, so every write after this goes through the copy.
        // The finally puts the original back even when the pipeline throws.
        context.Response.Body = verRespuesta;
        Exception? caido = null;
        try
        {
            await _next(context);
        }
        catch (Exception ex)
        {
            caido = ex;
            // Rethrown as is: this middleware only records the failure and never swallows it or
            // changes the response.
            throw;
        }
        finally
        {
            context.Response.Body = original;

            // An exception that escapes is counted as 500, because StatusCode may still hold 200
            // when nothing has been written yet.
            var estado = caido is not null ? 500 : context.Response.StatusCode;
            // No se anotan las respuestas sin error, los 401, lo que no llegó
            // a un endpoint, las consultas ni los pedidos de confirmación.
            if (!(estado < 400 || estado == StatusCodes.Status401Unauthorized
                || context.GetEndpoint() is null
                || EsConsulta(context)
                || PideConfirmar(verRespuesta.Principio())))
            {
                // Runs inside the finally, before the exception climbs further. AnotarAsync
                // catches everything, so it can never replace the original exception.
                await AnotarAsync(context, alias, usuario, estado,
                    verRespuesta.Principio(), caido, releer: lenta);
            }
        }
    }

    /// <summary>
    /// Nombres de campos del pedido que no se anotan.
    /// </summary>
    [GeneratedRegex("clave|pass|token|secret|pin|cvv|tarjeta|mfa|otp|firma|certificado|password|llave", RegexOptions.IgnoreCase)]
    private static partial Regex Sensible();

    // Rutas cuyas grabaciones no se anotan.
    private static readonly string[] Afuera =
        ["/ralbetia", "/portal/error", "/mcp", "/login", "/health", "/selrovik", "/agenda/mail/webhook", "/tiendanube/webhook"];

    /// <summary>
    /// StartsWithSegments matches whole segments: "/login" excludes "/login/x" but not "/loginx".
    /// </summary>
    private static bool EsGrabacion(HttpRequest r) =>
        (HttpMethods.IsPost(r.Method) || HttpMethods.IsPut(r.Method)
         || HttpMethods.IsPatch(r.Method) || HttpMethods.IsDelete(r.Method))
        && !Afuera.Any(a =>
            r.Path.StartsWithSegments(a, StringComparison.OrdinalIgnoreCase));


    /// <summary>
    /// Una respuesta que trae un objeto <c>confirmacion</c> pide que el
    /// usuario confirme la operación: no es una falla.
    /// </summary>
    private static bool PideConfirmar(string respuesta)
    {
        try
        {
            // Principio() is cut at 16 KB, so a longer JSON response fails to parse and counts as
            // "no confirmation".
            using var doc = JsonDocument.Parse(respuesta);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.EnumerateObject().Any(p =>
                    string.Equals(p.Name, "confirmacion", StringComparison.OrdinalIgnoreCase)
                        && p.Value.ValueKind == JsonValueKind.Object);
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Las rutas que el catálogo da por consultas no graban nada, aunque
    /// lleguen con un método de escritura.
    /// </summary>
    private static bool EsConsulta(HttpContext context)
    {
        // The route pattern comes before the real path so the catalog sees the template and not
        // the values. The path is used only when the endpoint is not a RouteEndpoint.
        var camino = (context.GetEndpoint() as RouteEndpoint)?.RoutePattern.RawText ?? context.Request.Path.Value ?? string.Empty;
        return SabioAPI.RalbeTia.ApiErp.CatalogoApi.EsConsulta(context.Request.Method, camino);
    }

    /// <summary>
    /// Arma y guarda el renglón de la falla; si algo sale mal al armarlo,
    /// sólo queda el aviso en el log.
    /// </summary>
    private async Task AnotarAsync(HttpContext context, string alias, short usuario, int estado, string respuesta, Exception? error, bool releer)
    {
        try
        {
            var pantalla = UseCaseHeaderReader.GetEffectiveUseCaseCode(context)?.Trim();
            // With releer false the request was never buffered and cannot be reread, so no data
            // goes out.
            var pedido = releer ? Datos(await PedidoAsync(context.Request)) : null;
            var registrado = new StringBuilder()
                .Append("Falló al grabar").Append(string.IsNullOrEmpty(pantalla) ? string.Empty : $" en la pantalla {pantalla}").Append($": error {estado}.").Append('\n')
                .Append("Error: ").Append(Mensaje(respuesta, error)).Append('\n')
                .Append("Grabación: ").Append(context.Request.Method).Append(' ').Append(context.Request.Path.Value)
                .Append(string.IsNullOrEmpty(pedido) ? string.Empty : $"\nDatos: {pedido}");
            _eventos.Anotar(alias, usuario, "FALLOGRABA", registrado.ToString(), pantalla);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "No se pudo armar el renglón de una grabación que falló (empresa {Alias}, usuario {Usuario}, {Ruta})", alias, usuario, context.Request.Path.Value);
        }
    }

    private static async Task<string> PedidoAsync(HttpRequest r)
    {
        // Rewinds because the endpoint already read the body to the end, then leaves it back at
        // zero for whoever reads it next. leaveOpen stops the reader from closing the request
        // body.
        r.Body.Position = 0;
        using var lector = new StreamReader(r.Body, Encoding.UTF8, false, 4096, leaveOpen: true);
        var pedido = await lector.ReadToEndAsync();
        r.Body.Position = 0;
        return pedido;
    }

    /// <summary>
    /// El motivo de la falla: el mensaje de la excepción, o los campos de
    /// error de la respuesta JSON, o el texto crudo de la respuesta.
    /// </summary>
    internal static string Mensaje(string respuesta, Exception? error)
    {
        if (error is not null)
        {
            // GetBaseException takes the innermost exception, where the real cause usually is,
            // instead of the wrapper's message.
            return Recortar(error.GetBaseException().Message, 500);
        }

        var texto = respuesta.Trim();
        if (texto.Length == 0)
        {
            return "(sin detalle)";
        }

        var partes = new List<string>();
        try
        {
            using var doc = JsonDocument.Parse(texto);
            Juntar(doc.RootElement, partes, 0);
        }
        catch (JsonException) { }

        if (partes.Count > 0)
        {
            // Distinct drops duplicates such as a title repeated in detail. The joined text is
            // capped at 800 characters plus "…".
            return Recortar(string.Join(" · ", partes.Distinct()), 800);
        }

        // Response that is not JSON, or JSON with no error text: the raw text goes out, cut at
        // 500.
        return Recortar(texto, 500);
    }

    /// <summary>
    /// Los campos que se buscan en la respuesta para juntar el motivo. Un
    /// objeto anidado que no lleva ninguno se recorre por todos sus campos.
    /// </summary>
    private static readonly string[] CamposDeError =
        ["errorTitle", "title", "detail", "error", "mensaje", "message", "errores", "erroresCampos", "errors", "motivo"];

    private static void Juntar(JsonElement e, List<string> partes, int nivel)
    {
        // Depth is capped at 4 levels (0 to 3) so a deeply nested response does not blow up
        // recursion or the text.
        if (nivel > 3)
        {
            return;
        }
        switch (e.ValueKind)
        {
            case JsonValueKind.String:
                var texto = e.GetString();
                if (!string.IsNullOrEmpty(texto))
                {
                    partes.Add(texto.Trim());
                }
                break;
            case JsonValueKind.Array:
                foreach (var item in e.EnumerateArray().Take(10))
                {
                    Juntar(item, partes, nivel + 1);
                }
                break;
            case JsonValueKind.Object:
                // The order of CamposDeError sets the order of the parts, whatever order they
                // appear in within the JSON. The comparison ignores case.
                foreach (var nombre in CamposDeError)
                {
                    foreach (var p in e.EnumerateObject().Where(p => string.Equals(p.Name, nombre, StringComparison.OrdinalIgnoreCase)))
                    {
                        Juntar(p.Value, partes, nivel + 1);
                    }
                }
                // Only nested objects (nivel > 0) fall back to all their fields, and only while
                // nothing has been collected yet. At the root, unknown fields are never collected,
                // so a success payload is not passed off as a reason.
                if (nivel > 0 && partes.Count == 0)
                {
                    foreach (var p in e.EnumerateObject().Take(10))
                    {
                        Juntar(p.Value, partes, nivel + 1);
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Los campos del pedido: los escalares completos (los textos hasta
    /// sesenta caracteres) y las matrices como [n], sin los sensibles.
    /// <c>null</c> si el pedido no es un objeto JSON o no queda nada.
    /// </summary>
    internal static string? Datos(string pedido)
    {
        if (string.IsNullOrWhiteSpace(pedido))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(pedido);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var partes = new List<string>();
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                // Continues instead of breaking so the loop stays simple: after 25 fields nothing
                // more is added. A sensitive name is skipped whatever its value.
                if (partes.Count >= 25 || Sensible().IsMatch(p.Name))
                {
                    continue;
                }
                var dato = p.Value.ValueKind switch
                {
                    JsonValueKind.String => Recortar(p.Value.GetString() ?? string.Empty, 60),
                    JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => p.Value.GetRawText(),
                    JsonValueKind.Array => $"[{p.Value.GetArrayLength()}]",
                    _ => null,
                };
                if (!string.IsNullOrEmpty(dato))
                {
                    // Line breaks are replaced so that each field stays on the renglón's single
                    // "Datos:" line.
                    partes.Add($"{p.Name}={dato.Replace('\n', ' ').Replace('\r', ' ')}");
                }
            }

            return partes.Count == 0 ? null : Recortar(string.Join("; ", partes), 1500);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The cut can leave a lone half of a surrogate pair if it falls in the middle of one, and the
    /// "…" adds a character beyond the limit.
    /// </summary>
    private static string Recortar(string texto, int largo) =>
        texto.Length <= largo ? texto : texto[..largo] + "…";

    /// <summary>
    /// Pasa la respuesta al cliente y se guarda una copia de sus primeros
    /// bytes, hasta el tope.
    /// </summary>
    private sealed class CopiaDelPrincipio : Stream
    {
        private readonly Stream _destino;
        private readonly int _tope;
        private readonly MemoryStream _principio;

        public CopiaDelPrincipio(Stream destino, int tope)
        {
            _destino = destino;
            _tope = tope;
            _principio = new MemoryStream();
        }

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// GetBuffer avoids a copy, but the length is needed because the buffer has spare capacity.
        /// The cut at the byte limit can split a UTF-8 character, which then decodes as a
        /// replacement character.
        /// </summary>
        public string Principio() => Encoding.UTF8.GetString(_principio.GetBuffer(), 0, (int)_principio.Length);

        public override void Write(byte[] buffer, int offset, int count)
        {
            Guardar(buffer.AsSpan(offset, count));
            _destino.Write(buffer, offset, count);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            Guardar(buffer.AsSpan(offset, count));
            return _destino.WriteAsync(buffer, offset, count, cancellationToken);
        }

        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            Guardar(buffer.Span);
            return _destino.WriteAsync(buffer, cancellationToken);
        }

        public override void Flush() => _destino.Flush();

        public override Task FlushAsync(CancellationToken cancellationToken) => _destino.FlushAsync(cancellationToken);

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        private void Guardar(ReadOnlySpan<byte> datos)
        {
            // Once the limit is reached nothing more is kept, but the client still gets every
            // byte.
            var resta = _tope - (int)_principio.Length;
            if (resta > 0)
            {
                _principio.Write(datos.Slice(0, Math.Min(resta, datos.Length)));
            }
        }
    }
}
