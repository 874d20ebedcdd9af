using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Comunes;
using Microsoft.Extensions.Configuration;
using SabioAPI.Services.WhatsApp;

namespace SabioAPI.Services.WhatsAppIA;

/// <summary>
/// Resultado de una llamada a Zernio: si salió bien, el código HTTP y el cuerpo ya leído; si no,
/// el código y un texto para mostrarle al operador (qué salió mal). Los fallos de red no se
/// lanzan como excepción: las páginas de WhatsApp IA muestran lo que diga, también cuando no hay internet.
/// </summary>
public sealed record WiaZernioRespuesta(bool Ok, System.Net.HttpStatusCode Codigo, JsonNode? Json, string? Error);

/// <summary>
/// La salida de WhatsApp IA hacia Zernio, el agregador de WhatsApp. <para/>
/// No arrastra el SDK de Zernio: les pega directamente a sus endpoints bajo
/// https://zernio.com/api/, con la clave en la cabecera Authorization: Bearer. <para/>
/// La clave sale de la configuración o del canal configurado. Este cliente vive solo en el
/// servidor, y la clave viaja únicamente en la cabecera del pedido.
/// </summary>
public sealed class WiaZernio
{
	/// <summary>Nombre del cliente HTTP en Program.cs (su propio timeout: los archivos pueden pesar).</summary>
	public const string ClienteHttp = "whatsapp-ia-zernio";

	/// <summary>Adónde se llama por defecto. Sobrescribible en la configuración
	/// (Settings:SabioIA:WhatsApp:Zernio:BaseUrl) por si Zernio cambia de dominio.
	/// La barra final hace falta para que las rutas relativas ("v1/...") cuelguen de /api
	/// (una ruta que empieza con "/" la cortaría).</summary>
	public const string BasePorDefecto = "https://zernio.com/api/";

	private readonly IHttpClientFactory _httpClients;
	private readonly IConfiguration _configuration;
	private readonly ICrmCanales _canales;
	private const string AliasSabio = "seldetia";

	/// <summary>
	/// Compactos y sin los nulos: Zernio es estricto con lo que le mandamos.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

	public WiaZernio(IHttpClientFactory httpClients, IConfiguration configuration, ICrmCanales canales)
	{
		_httpClients = httpClients;
		_configuration = configuration;
		_canales = canales;
	}

	/// <summary>Adónde se le pega a Zernio, con la barra final.</summary>
	public string BaseUrl
	{
		get
		{
			// An empty or blank setting falls back to the default instead of producing a relative
			// or empty base.
			string? configurada = _configuration["Settings:SabioIA:WhatsApp:Zernio:BaseUrl"]?.Trim();
			if (string.IsNullOrEmpty(configurada))
			{
				return BasePorDefecto;
			}
			return configurada.EndsWith('/') ? configurada : configurada + '/';
		}
	}

	/// <summary>La clave del equipo: la de la configuración o, si no hay, la del canal; null si
	/// ninguna está puesta.</summary>
	public string? ClaveEquipo()
	{
		// The configured key wins over the channel's; blanks count as unset on both sides.
		string? directa = _configuration["Settings:SabioIA:WhatsApp:Zernio:ApiKey"]?.Trim();
		if (!string.IsNullOrEmpty(directa))
		{
			return directa;
		}

		// Null if the channel is missing or has no key, so callers must handle a team with no key.
		string? desdeCanal = _canales.ObtenerParaConfigurar(AliasSabio)?.ApiKey?.Trim();
		return string.IsNullOrEmpty(desdeCanal) ? null : desdeCanal;
	}

	public Task<WiaZernioRespuesta> GetAsync(string clave, string ruta, CancellationToken ct)
		=> EnviarAsync(clave, HttpMethod.Get, ruta, null, ct);

	public Task<WiaZernioRespuesta> PostAsync(string clave, string ruta, object? cuerpo, CancellationToken ct)
		=> EnviarAsync(clave, HttpMethod.Post, ruta, cuerpo, ct);

	public Task<WiaZernioRespuesta> PutAsync(string clave, string ruta, object? cuerpo, CancellationToken ct)
		=> EnviarAsync(clave, HttpMethod.Put, ruta, cuerpo, ct);

	public Task<WiaZernioRespuesta> DeleteAsync(string clave, string ruta, CancellationToken ct)
		=> EnviarAsync(clave, HttpMethod.Delete, ruta, null, ct);

	/// <summary>Un texto por la conversación — POST .../messages, con "accountId" y "message"
	/// (la nota de voz va apagada).</summary>
	public Task<WiaZernioRespuesta> EnviarTextoAsync(string clave, string conversacion, string cuenta, string texto, CancellationToken ct)
		=> PostAsync(clave, $"v1/inbox/conversations/{Uri.EscapeDataString(conversacion)}/messages",
			new { accountId = cuenta, message = texto, useVoiceNote = false }, ct);

	/// <summary>Un archivo (o una imagen) por la conversación. El texto va solo si no está vacío,
	/// y el nombre del archivo solo con los documentos.</summary>
	public Task<WiaZernioRespuesta> EnviarArchivoAsync(string clave, string conversacion, string cuenta, string url, string tipo, string? nombre, string? texto, CancellationToken ct)
		=> PostAsync(clave, $"v1/inbox/conversations/{Uri.EscapeDataString(conversacion)}/messages",
			new { accountId = cuenta, message = string.IsNullOrWhiteSpace(texto) ? null : texto, mediaUrl = url, mediaType = tipo == "documento" ? "file" : "image", fileName = tipo == "documento" ? nombre : null }, ct);

	/// <summary>El aviso de "escribiendo…" en una conversación — POST .../typing. Nunca tira:
	/// si no pudo, la respuesta se manda igual.</summary>
	public async Task EscribiendoAsync(string clave, string conversacion, string cuenta, CancellationToken ct)
	{
		// A cancellation still propagates; only other failures are swallowed, so a typing signal
		// never blocks the reply.
		try
		{
			await PostAsync(clave, $"v1/inbox/conversations/{Uri.EscapeDataString(conversacion)}/typing", new { accountId = cuenta }, ct);
		}
		catch (Exception error) when (error is not OperationCanceledException)
		{
			// Nada que reintentar: el aviso es opcional.
		}
	}

	/// <summary>Baja un archivo de WhatsApp desde su enlace. Null si salió mal.</summary>
	public async Task<(byte[] Bytes, string TipoContenido)?> DescargarAsync(string clave, string url, CancellationToken ct)
	{
		// Relative or malformed links return null before any request is made.
		if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? destino))
		{
			return null;
		}

		using HttpRequestMessage pedido = new(HttpMethod.Get, destino);

		// La clave solo viaja hacia el servidor de Zernio: no se le manda el secreto a nadie más.
		if (Uri.TryCreate(BaseUrl, UriKind.Absolute, out Uri? baseZernio) && string.Equals(destino.Host, baseZernio.Host, StringComparison.OrdinalIgnoreCase))
		{
			// The bearer key is only attached when the link's host matches the Zernio base host,
			// ignoring case; links on other hosts are fetched without credentials.
			pedido.Headers.Authorization = new AuthenticationHeaderValue("Bearer", clave);
		}

		HttpClient client = _httpClients.CreateClient(ClienteHttp);
		HttpResponseMessage enviado;
		try
		{
			enviado = await client.SendAsync(pedido, ct);
		}
		catch (Exception error) when (error is HttpRequestException || (error is TaskCanceledException && !ct.IsCancellationRequested))
		{
			return null;
		}
		using HttpResponseMessage respuesta = enviado;

		// Any non-success status returns null, just like a bad link, so the caller cannot tell the
		// two apart.
		if (!respuesta.IsSuccessStatusCode)
		{
			return null;
		}

		byte[] bytes = await respuesta.Content.ReadAsByteArrayAsync(ct);
		// Without a Content-Type header the bytes are labelled as generic binary.
		string tipo = respuesta.Content.Headers.ContentType?.MediaType ?? "application/octet-stream";
		return (bytes, tipo);
	}

	/// <summary>
	/// El corazón: un pedido con la clave — el cuerpo va como texto JSON, la respuesta se lee
	/// toda antes de soltar la conexión, y lo que Zernio mande mal ("error"/"message" del cuerpo,
	/// o el texto recortado) se vuelve el aviso "Zernio respondió código: motivo".
	/// </summary>
	private async Task<WiaZernioRespuesta> EnviarAsync(string clave, HttpMethod metodo, string ruta, object? cuerpo, CancellationToken ct)
	{
		Uri completa = new(new Uri(BaseUrl), ruta.TrimStart('/'));
		using HttpRequestMessage pedido = new(metodo, completa);
		pedido.Headers.Authorization = new AuthenticationHeaderValue("Bearer", clave);

		// Algunas llamadas no llevan cuerpo (un GET, un borrado) — no se manda ninguno entonces.
		if (cuerpo is not null)
		{
			// Bodies go through the null-skipping options, so null properties never reach Zernio.
			pedido.Content = new StringContent(JsonSerializer.Serialize(cuerpo, Json), Encoding.UTF8, "application/json");
		}

		HttpClient client = _httpClients.CreateClient(ClienteHttp);

		try
		{
			using HttpResponseMessage respuesta = await client.SendAsync(pedido, ct);
			// The body is read in full before the response is disposed, so the JSON and the error
			// text survive after the connection is released.
			string texto = await respuesta.Content.ReadAsStringAsync(ct);

			JsonNode? json = null;
			try
			{
				// A blank body yields Json null instead of a parse error.
				json = string.IsNullOrWhiteSpace(texto) ? null : JsonNode.Parse(texto);
			}
			catch (JsonException)
			{
				// HTML o texto plano: el motivo sale del texto recortado más abajo.
			}

			if (respuesta.IsSuccessStatusCode)
			{
				return new WiaZernioRespuesta(true, respuesta.StatusCode, json, null);
			}

			// The reason is taken from "error" first, then "message", then the raw text cut to 300
			// chars; a 401 with {"error":"bad key"} becomes "Zernio respondió 401: bad key".
			string? motivo = json?["error"]?.ToString() ?? json?["message"]?.ToString() ?? Recortar(texto, 300);
			return new WiaZernioRespuesta(false, respuesta.StatusCode, json, $"Zernio respondió {(int)respuesta.StatusCode}: {motivo}");
		}
		catch (HttpRequestException error)
		{
			// Sin internet, el DNS no resolvió o el enlace se cayó: la página debe mostrar qué
			// pasó (no fallar feo) — por eso no se lanza la excepción.
			MyLogger.logger.Warning(error, "WhatsApp IA: no se pudo hablar con Zernio ({Ruta})", ruta);
			// Network failures are reported as 503 with Json null, so callers read Ok and Error
			// the same way whether Zernio answered or could not be reached.
			return new WiaZernioRespuesta(false, System.Net.HttpStatusCode.ServiceUnavailable, null, "No se pudo hablar con Zernio: " + error.Message);
		}
	}

	/// <summary>Lo que entra del texto en el aviso.</summary>
	private static string Recortar(string texto, int max)
		=> string.IsNullOrEmpty(texto) ? string.Empty : (texto.Length > max ? texto[..max] + "…" : texto);
}
