using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SabioAPI.Services.CRM;

/// <summary>
/// API de Mercado Pago para cobrar con la cuenta del productor: con su propio
/// access_token arma una orden y cobra con su propio link (<c>/v1/orders</c>,
/// <c>processing_mode: manual</c>). El token entra por parámetro y NUNCA se guarda:
/// vive solo el tiempo de la llamada.
/// <para>
/// Cada envío con cuerpo lleva su propio <c>X-Idempotency-Key</c>, generado en
/// cada llamada.
/// </para>
/// </summary>
public sealed class MercadoPagoApi
{
    private readonly IHttpClientFactory _http;
    private readonly IConfiguration _configuration;

    public MercadoPagoApi(IHttpClientFactory http, IConfiguration configuration)
    {
        _http = http;
        _configuration = configuration;
    }

    /// <summary>Nombre del cliente HTTP con nombre.</summary>
    public const string Cliente = "mercadopago";

    /// <summary>Base de la API; configurable para el sandbox y los tests en <c>Settings:MercadoPago:BaseUrl</c>.</summary>
    private string Base => _configuration["Settings:MercadoPago:BaseUrl"]?.Trim().TrimEnd('/') is { Length: > 0 } url
        ? url
        : "https://api.mercadopago.com";

    /// <summary>Opciones de JSON para Mercado Pago.</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Datos de la cuenta del productor. <c>null</c> si Mercado Pago no contesta con éxito.
    /// </summary>
    public async Task<MercadoPagoUsuario?> UsuarioAsync(string token, CancellationToken ct = default)
    {
        using var respuesta = await EnviarAsync(HttpMethod.Get, "/users/me", token, null, ct);
        // Any non-success status yields null; a success body that fails to deserialize still
        // throws.
        return respuesta.IsSuccessStatusCode ? await respuesta.Content.ReadFromJsonAsync<MercadoPagoUsuario>(Json, ct) : null;
    }

    /// <summary>
    /// Crea la orden con la que el productor cobra. El link del cobro está en
    /// <see cref="MercadoPagoOrden.CheckoutUrl"/>.
    /// </summary>
    public async Task<MercadoPagoOrden> CrearOrdenAsync(
        string token, MercadoPagoOrdenPedido pedido, CancellationToken ct = default)
    {
        using var respuesta = await EnviarAsync(HttpMethod.Post, "/v1/orders", token, pedido, ct);

        if (!respuesta.IsSuccessStatusCode)
        {
            // The error body is read only to enrich the exception message.
            var detalle = await respuesta.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException(
                $"Mercado Pago no armó el link de pago ({(int)respuesta.StatusCode}): {Recortar(detalle)}");
        }

        var orden = await respuesta.Content.ReadFromJsonAsync<MercadoPagoOrden>(Json, ct);
        // A successful status without a non-empty checkout link still throws, so callers always
        // get a usable link.
        return orden is { CheckoutUrl: { Length: > 0 } }
            ? orden
            : throw new InvalidOperationException("Mercado Pago no devolvió el link de pago.");
    }

    /// <summary>
    /// Una orden del productor, para confirmar un aviso o un regreso. <c>null</c> si
    /// Mercado Pago no contesta con éxito (por ejemplo, si la orden no existe en la
    /// cuenta del productor).
    /// </summary>
    public async Task<MercadoPagoOrden?> OrdenAsync(string token, string ordenId, CancellationToken ct = default)
    {
        // The id is escaped so a value containing '/' or '?' cannot change the path.
        using var respuesta = await EnviarAsync(HttpMethod.Get, $"/v1/orders/{Uri.EscapeDataString(ordenId)}", token, null, ct);
        return respuesta.IsSuccessStatusCode ? await respuesta.Content.ReadFromJsonAsync<MercadoPagoOrden>(Json, ct) : null;
    }

    private async Task<HttpResponseMessage> EnviarAsync(HttpMethod metodo, string ruta, string token, object? cuerpo, CancellationToken ct)
    {
        var cliente = _http.CreateClient(Cliente);
        // Base has its trailing '/' trimmed and every route starts with '/', so the URL joins
        // without a double slash.
        using var mensaje = new HttpRequestMessage(metodo, Base + ruta);
        mensaje.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (cuerpo is not null)
        {
            mensaje.Content = JsonContent.Create(cuerpo, options: Json);
            // Only requests with a body get an idempotency key, so the GET lookups never send one.
            mensaje.Headers.Add("X-Idempotency-Key", Guid.NewGuid().ToString("N"));
        }
        // The response is returned undisposed; each caller owns it and disposes it with using.
        return await cliente.SendAsync(mensaje, ct);
    }

    /// <summary>
    /// Caps the error detail at 300 characters so a large error page does not flood the message.
    /// </summary>
    private static string Recortar(string texto) => texto.Length <= 300 ? texto : texto[..300];
}

/// <summary>
/// Verificación del aviso entrante con la clave secreta de la aplicación del
/// productor. Mercado Pago firma el mensaje
/// <c>id:{id};request-id:{x-request-id};ts:{ts};</c> con la clave, y el encabezado
/// <c>x-signature</c> trae <c>ts=…,v1=…</c>.
/// </summary>
public static class MercadoPagoFirma
{
    public static bool Valida(string? clave, string? firma, string? requestId, string? dataId)
    {
        // A missing key, header or data id rejects the notice outright rather than checking it
        // against an empty value.
        if (string.IsNullOrWhiteSpace(clave) || string.IsNullOrWhiteSpace(firma) || string.IsNullOrWhiteSpace(dataId)) return false;

        string? ts = null;
        string? v1 = null;
        foreach (var parte in firma.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Split into at most two parts so a value that itself contains '=' stays whole; parts
            // without '=' are ignored, and a repeated key keeps its last value.
            var par = parte.Split('=', 2, StringSplitOptions.TrimEntries);
            if (par.Length != 2) continue;
            if (par[0] == "ts") ts = par[1];
            else if (par[0] == "v1") v1 = par[1];
        }
        // Both ts and v1 are required; a header carrying only one of them is rejected.
        if (ts is null || v1 is null) return false;

        // The id goes in lowercase, and the request-id segment is left out entirely when the
        // header is absent. For example, id "ABC", no request id and ts 17 sign "id:abc;ts:17;".
        var mensaje = $"id:{dataId.ToLowerInvariant()};"
            + (string.IsNullOrWhiteSpace(requestId) ? "" : $"request-id:{requestId};")
            + $"ts:{ts};";
        // Convert.ToHexString yields uppercase, so both sides are lowercased below; the header
        // value is accepted in either case.
        var esperada = Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(clave), System.Text.Encoding.UTF8.GetBytes(mensaje)));

        // FixedTimeEquals returns false when the lengths differ, so a truncated or padded v1 never
        // matches.
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.ASCII.GetBytes(esperada.ToLowerInvariant()),
            System.Text.Encoding.ASCII.GetBytes(v1.ToLowerInvariant()));
    }
}

/// <summary>Datos de la cuenta del productor de Mercado Pago.</summary>
public sealed class MercadoPagoUsuario
{
    public long Id { get; set; }
    public string? Nickname { get; set; }
    public string? Email { get; set; }
}

/// <summary>Pedido de creación de la orden que cobra el productor a su cliente final.</summary>
public sealed class MercadoPagoOrdenPedido
{
    public string Type { get; set; } = "online";

    [JsonPropertyName("processing_mode")]
    public string ProcessingMode { get; set; } = "manual";

    /// <summary>En string: el payload de las órdenes va con montos decimales (2 decimales).</summary>
    [JsonPropertyName("total_amount")]
    public string TotalAmount { get; set; } = "0.00";

    [JsonPropertyName("external_reference")]
    public string ExternalReference { get; set; } = string.Empty;

    public List<MercadoPagoOrdenItem> Items { get; set; } = new();

    /// <summary>Tiempo de vigencia del cobro, ISO-8601 (<c>PT&lt;h&gt;H</c>).</summary>
    [JsonPropertyName("expiration_time")]
    public string? ExpirationTime { get; set; }

    /// <summary>
    /// Amount and unit price use the same rounding, so the single item always sums to the total.
    /// For example, importe 1234.567 and horas 48 give "1234.57" and "PT48H".
    /// </summary>
    public static MercadoPagoOrdenPedido De(string titulo, decimal importe, string referencia, int horas) => new()
    {
        TotalAmount = Math.Round(importe, 2).ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
        ExternalReference = referencia,
        ExpirationTime = $"PT{horas}H",
        Items = new List<MercadoPagoOrdenItem>
        {
            new()
            {
                // Titles longer than 250 characters are cut to their first 250.
                Title = titulo.Length > 250 ? titulo[..250] : titulo,
                UnitPrice = Math.Round(importe, 2).ToString("F2", System.Globalization.CultureInfo.InvariantCulture)
            }
        }
    };
}

public sealed class MercadoPagoOrdenItem
{
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// Always 1, since De builds a single item carrying the full amount.
    /// </summary>
    public int Quantity { get; set; } = 1;

    [JsonPropertyName("unit_price")]
    public string UnitPrice { get; set; } = "0.00";
}

/// <summary>Orden de Mercado Pago — lo que el productor pide y confirma después por webhook o regreso.</summary>
public sealed class MercadoPagoOrden
{
    public string Id { get; set; } = string.Empty;

    /// <summary>Link de pago listo para enviar al cliente final.</summary>
    [JsonPropertyName("checkout_url")]
    public string CheckoutUrl { get; set; } = string.Empty;

    /// <summary>
    /// <c>created</c> | <c>processed</c> | <c>canceled</c>. «Acreditada» es
    /// <c>processed</c> con el detalle en acreditado, en la orden o en un pago de
    /// <see cref="Transactions"/>.
    /// </summary>
    public string? Status { get; set; }

    [JsonPropertyName("status_detail")]
    public string? StatusDetail { get; set; }

    [JsonPropertyName("external_reference")]
    public string? ExternalReference { get; set; }

    [JsonPropertyName("total_paid_amount")]
    public string? TotalPaidAmount { get; set; }

    [JsonPropertyName("last_updated_date")]
    public DateTimeOffset? LastUpdatedDate { get; set; }

    public MercadoPagoOrdenTransacciones? Transactions { get; set; }

    /// <summary>Acreditada de verdad: <c>processed</c> y el detalle en <c>accredited</c>.</summary>
    [JsonIgnore]
    public bool Acreditada => Status == "processed"
        && (StatusDetail == "accredited" || Transactions?.Payments.Any(p => p.StatusDetail == "accredited") == true);

    [JsonIgnore]
    public decimal Pagado => decimal.TryParse(TotalPaidAmount, System.Globalization.NumberStyles.Number,
        System.Globalization.CultureInfo.InvariantCulture, out var monto) ? monto : 0m;

    [JsonIgnore]
    public DateTime AcreditadaEl => (LastUpdatedDate ?? DateTimeOffset.Now).LocalDateTime;
}

public sealed class MercadoPagoOrdenTransacciones
{
    public List<MercadoPagoOrdenPago> Payments { get; set; } = new();
}

public sealed class MercadoPagoOrdenPago
{
    public string Id { get; set; } = string.Empty;
    public string? Status { get; set; }

    [JsonPropertyName("status_detail")]
    public string? StatusDetail { get; set; }
}
