/*
 * Lets an agent manage the landing page's showcase of live demos through one tool whose `accion`
 * argument picks the operation. ExecuteAsync checks access first, then sends each action to the
 * playground service, and every read or change of the showcase comes back through Mostrar as a
 * Markdown summary plus `prendida` and `demos` data. Publishing takes two calls in order: `subir`
 * opens an upload and returns a one-time link and an upload id, and `cargar` then takes that id
 * and starts a background job. Loading, removing, switching on and switching off first require a
 * human confirmation keyed by a hash of the action and its arguments.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using SabioAPI.Services.Playground;
using SabioAPI.RalbeTia.Tools;
using QuataTia.DTOs.Playground;

namespace SabioAPI.Services.Mcp;

/// <summary>
/// Lo que muestra la landing: sus demos en vivo. Un nombre, una bajada, el rubro del catálogo
/// del que salen y una base que se sube como soporte. Esta herramienta arma o desarma ese escaparate: acepta una
/// base nueva, la prepara y la publica.
/// </summary>
public sealed class PlaygroundVitrinaTool(
	IPlaygroundService playground,
	IConfiguration configuracion,
	IConfiguracionEmpresasService empresas,
	PlaygroundSubidasPorEnlace enlaces,
	IEleccionPendiente elecciones,
	IHttpContextAccessor http) : IAgentTool
{
	/// <summary>
	/// Tool name used in the descriptor and as the prefix of every confirmation key built by Clave.
	/// </summary>
	public const string ToolName = "playground_vitrina";

	/// <summary>
	/// The schema requires only `accion`; whether the other fields are present is checked per
	/// action inside ExecuteAsync or by the service, not here.
	/// </summary>
	public ToolDescriptor Descriptor { get; } = new()
	{
		Name = ToolName,
		Description =
			"La vitrina de la landing: las demos en vivo que cualquiera abre en demo-vitrina.example, sin usuario y sin grabar. Cada\r\n" +
			"demo es un nombre, un rubro del catálogo (de ahí salen sus piezas y su circuito) y una base que se sube como\r\n" +
			"backup. Todo se ve en la landing en el momento. `accion`:\r\n" +
			"- `ver`: si está prendida, las demos (id, rubro, base, si está lista) y los rubros que hay.\r\n" +
			"- `subir`: da un enlace de un solo uso para mandar el backup (`archivo`: su nombre, .fbk, .fbk.gz o .zip;\r\n" +
			"  `tamano` en bytes). Mandalo con `curl -T <archivo> \"<enlace>\"` y seguí con `cargar` y la `subida` que devuelve.\r\n" +
			"- `cargar`: publica una demo desde una `subida`. Nueva: `nombre` y `rubro` (y `bajada`, la línea que la presenta).\r\n" +
			"  Para cambiarle la base a una que ya está: su `id`. Va con `es_de_ejemplo: true`: sólo bases de ejemplo, nunca la\r\n" +
			"  copia de un cliente. Corre en segundo plano (playground_trabajos dice cómo va).\r\n" +
			"- `cambiar`: nombre, bajada o rubro de la demo `id`, sin tocar su base.\r\n" +
			"- `ordenar`: `orden` con los id en el orden en que se quieren ver.\r\n" +
			"- `quitar`: saca la demo `id` de la landing y borra su base.\r\n" +
			"- `prender` / `apagar`: la vitrina entera.\r\n" +
			"Cargar, quitar, prender y apagar piden la confirmación del usuario.",
		Category = ToolCategory.Execution,
		RequiredCapability = "agent.playground",
		RequiereAlcanceEmpresa = true,
		Limits = new ToolLimits(MaxResultChars: 6000, TimeoutSeconds: 120),
		ParametersSchema = new JsonObject
		{
			["type"] = "object",
			["properties"] = new JsonObject
			{
				["accion"] = new JsonObject
				{
					["type"] = "string",
					["enum"] = new JsonArray("ver", "subir", "cargar", "cambiar", "ordenar", "quitar", "prender", "apagar"),
				},
				["id"] = new JsonObject { ["type"] = "string", ["description"] = "La demo (su id, como lo muestra `ver`)." },
				["nombre"] = new JsonObject { ["type"] = "string", ["description"] = "Cómo se lee en el botón de la landing." },
				["rubro"] = new JsonObject { ["type"] = "string", ["description"] = "Id del rubro del catálogo de piezas (los lista `ver`)." },
				["bajada"] = new JsonObject { ["type"] = "string", ["description"] = "La línea que dice qué se ve en la demo. Vacía: la del rubro." },
				["subida"] = new JsonObject { ["type"] = "string", ["description"] = "Para `cargar`: el id que devolvió `subir`." },
				["es_de_ejemplo"] = new JsonObject
					{ ["type"] = "boolean", ["description"] = "Para `cargar`: afirmás que la base es de ejemplo, sin datos de clientes." },
				["archivo"] = new JsonObject
					{ ["type"] = "string", ["description"] = "Para `subir`: el nombre del backup (termina en .fbk, .gz o .zip)." },
				["tamano"] = new JsonObject { ["type"] = "integer", ["description"] = "Para `subir`: lo que pesa el archivo, en bytes." },
				["orden"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "Para `ordenar`: los id, en orden." },
			},
			["required"] = new JsonArray("accion"),
		},
	};

	/// <summary>
	/// Ignores the arguments and gives the same progress text for every action.
	/// </summary>
	public string DescribeCall(JsonElement arguments)
	{
		return "Trabajando en la vitrina de la landing";
	}

	public async Task<ToolResult> ExecuteAsync(
		JsonElement arguments,
		ToolExecutionContext context,
		CancellationToken cancellationToken)
	{
		// The access check runs before any argument is read, so a caller without access gets the
		// same refusal whatever the action.
		ToolResult? sinAcceso = PlaygroundToolBase.SinAcceso(configuracion, context);
		if (sinAcceso is not null) return sinAcceso;

		// A missing `accion` falls back to `ver`; trimming and lower-casing make " Quitar " match
		// `quitar`.
		string accion = (ToolArguments.GetString(arguments, "accion") ?? "ver").Trim().ToLowerInvariant();
		// Shared by several actions; an absent id becomes an empty string, which `cargar` reads as
		// "new demo" and `cambiar`/`quitar` reject.
		string id = ToolArguments.GetString(arguments, "id")?.Trim() ?? string.Empty;
		switch (accion)
		{
			case "ver":
				return Mostrar(playground.Vitrina());

			case "subir":
				return Subir(arguments, context);

			case "cargar":
			{
				// An empty id is passed as null so the service publishes a new demo; a non-empty
				// id replaces the base of that demo. `es_de_ejemplo` counts as false when absent.
				PlaygroundVitrinaDemoRequestDTO datos = new()
				{
					Id = id.Length == 0 ? null : id,
					Nombre = ToolArguments.GetString(arguments, "nombre"),
					Bajada = ToolArguments.GetString(arguments, "bajada"),
					Rubro = ToolArguments.GetString(arguments, "rubro"),
					Subida = ToolArguments.GetString(arguments, "subida"),
					EsDeEjemplo = ToolArguments.GetBool(arguments, "es_de_ejemplo") ?? false,
				};
				// The trimmed name is used only in this message; the confirmation key below uses
				// the untrimmed name.
				string que = id.Length > 0 ? $"cambiarle la base a la demo «{id}» de la vitrina" : $"publicar la demo «{datos.Nombre?.Trim()}» en la vitrina";
				// The key covers id, name and upload, so confirming one combination does not cover
				// a different one. A non-null result ends the call before anything is loaded.
				ToolResult? confirmacion = ConfirmacionHumana.Exigir(elecciones, context, Clave($"cargar|{id}|{datos.Nombre}|{datos.Subida}"),
					$"{que} de demo-vitrina.example (la va a poder abrir cualquiera)");
				if (confirmacion is not null) return confirmacion;

				// The user number comes from the `UserId` claim of the current request; with no
				// request, no claim or a non-numeric value, 0 is passed.
				PlaygroundTrabajoResponseDTO respuesta = playground.CargarVitrina(datos, context.Principal.Usuario,
					int.TryParse(http.HttpContext?.User.FindFirst("UserId")?.Value, out int numeroUsuario) ? numeroUsuario : 0);
				// On success only the job id is reported; progress is checked with another tool,
				// and the demo shows as ready only once that job ends.
				return respuesta.Success
					? ToolResult.Ok(
						$"Se está cargando (trabajo `{respuesta.Trabajo?.Id}`): restaura la base, le pone la estructura al día y la publica. " +
						"Mirá cómo va con playground_trabajos; cuando termina, `ver` la muestra lista.")
					: ToolResult.Error(respuesta.Error?.Detail ?? "No se pudo cargar.");
			}

			// Only name, bajada and rubro are sent, with no upload, so the demo's base is left as
			// it is.
			case "cambiar":
				return id.Length == 0
					? ToolResult.Error("Falta `id`: la demo que se cambia.")
					: Mostrar(playground.CambiarVitrina(id, new PlaygroundVitrinaDemoRequestDTO
					{
						Nombre = ToolArguments.GetString(arguments, "nombre"),
						Bajada = ToolArguments.GetString(arguments, "bajada"),
						Rubro = ToolArguments.GetString(arguments, "rubro"),
					}));

			case "ordenar":
			{
				// Non-string items are skipped and each id is trimmed, so ["a", 3, " b "] becomes
				// ["a", "b"]; a missing or non-array `orden` yields an empty list.
				List<string> ids = arguments.TryGetProperty("orden", out JsonElement lista) && lista.ValueKind == JsonValueKind.Array
					? lista.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!.Trim()).ToList()
					: [];
				return ids.Count == 0 ? ToolResult.Error("Falta `orden`: los id de las demos, en el orden en que se quieren ver.") : Mostrar(playground.OrdenarVitrina(ids));
			}

			case "quitar":
			{
				// The id is checked before the confirmation, so a call without an id never creates
				// a pending confirmation.
				if (id.Length == 0) return ToolResult.Error("Falta `id`: la demo que se quita.");
				ToolResult? confirmacion = ConfirmacionHumana.Exigir(elecciones, context, Clave($"quitar|{id}"),
					$"quitar la demo «{id}» de la vitrina de demo-vitrina.example y borrar su base");
				if (confirmacion is not null) return confirmacion;

				// The only awaited service call here, and the only one given the cancellation
				// token.
				PlaygroundVitrinaResponseDTO quitada = await playground.QuitarVitrinaAsync(id, cancellationToken);
				return Mostrar(quitada);
			}

			case "prender":
			{
				ToolResult? confirmacion = ConfirmacionHumana.Exigir(elecciones, context, Clave("prender"),
					"prender la vitrina: demo-vitrina.example ofrece las demos cargadas");
				if (confirmacion is not null) return confirmacion;

				// Switching on and off use the same service call, differing only in the flag; each
				// has its own confirmation key.
				return Mostrar(playground.PrenderVitrina(true));
			}

			case "apagar":
			{
				ToolResult? confirmacion = ConfirmacionHumana.Exigir(elecciones, context, Clave("apagar"),
					"apagar la vitrina: demo-vitrina.example avisa que la demo en vivo no está disponible");
				if (confirmacion is not null) return confirmacion;

				return Mostrar(playground.PrenderVitrina(false));
			}

			// Any other value, including an empty string after trimming, ends here without
			// touching the service.
			default:
				return ToolResult.Error("`accion` es ver, subir, cargar, cambiar, ordenar, quitar, prender o apagar.");
		}
	}

	private ToolResult Subir(JsonElement arguments, ToolExecutionContext context)
	{
		// Path.GetFileName keeps only the last segment, so "dir/VITRINA.fbk" becomes
		// "VITRINA.fbk"; a name ending in a separator becomes empty and is rejected.
		string archivo = Path.GetFileName(ToolArguments.GetString(arguments, "archivo")?.Trim() ?? string.Empty);
		if (archivo.Length == 0) return ToolResult.Error("Falta `archivo`: el nombre del backup (por ejemplo VITRINA_DISTRIBUIDORA.fbk).");
		// When the folder cannot be resolved, the service's own error text is returned.
		string? carpeta = PlaygroundRutas.Carpeta(configuracion, empresas, out string? error);
		if (carpeta is null) return ToolResult.Error(error!);
		// A missing size becomes 0. When `tamano` is a JSON number that fits in 64 bits, the raw
		// value replaces the first reading.
		long tamano = ToolArguments.GetInt(arguments, "tamano") ?? 0;
		if (arguments.TryGetProperty("tamano", out JsonElement campo) && campo.ValueKind == JsonValueKind.Number && campo.TryGetInt64(out long exacto)) tamano = exacto;

		// The upload id is needed twice, for the link's file path and later as the `subida` of
		// `cargar`; a null id or path stops here with whatever error was set.
		string? id = PlaygroundSubidas.Abrir(carpeta, archivo, context.Principal.Usuario, tamano, out error);
		string? ruta = id is null ? null : PlaygroundSubidas.Ruta(carpeta, id);
		if (id is null || ruta is null) return ToolResult.Error(error ?? "No se pudo abrir la subida.");

		// The link carries the name returned by Registrar, not the upload id.
		string apodo = enlaces.Registrar(id, ruta, tamano);
		string relativa = $"playground/subidas-por-enlace/{apodo}";
		string? baseApi = Base();
		// Without a known base address the link stays relative, and the message then says so.
		string publica = baseApi is null ? relativa : $"{baseApi}/{relativa}";
		// The minute count is truncated to an int, so a validity of 30.5 minutes shows as 30. The
		// upload id also goes back as structured data under `subida`.
		return ToolResult.Ok(
			$"Subida `{id}` abierta. Mandá el archivo tal cual con PUT a:\n{publica}\n" +
			$"Por ejemplo: curl -sS -T \"{archivo}\" \"{publica}\"\n" +
			"Si es muy grande o se corta, por partes: cada PUT con ?desde=<byte desde el que va> y la última además con &fin=true (la respuesta dice cuántos bytes lleva recibidos).\n" +
			(publica == relativa ? "(El enlace es relativo a la dirección de esta API.)\n" : string.Empty) +
			$"Vale {(int)PlaygroundSubidasPorEnlace.Vigencia.TotalMinutes} minutos. Cuando conteste que llegó, seguí con accion `cargar` y subida `{id}`.",
			new Dictionary<string, object?> { ["subida"] = id });
	}

	// De qué manera saber la dirección de esta API para armarle un enlace que se pueda usar: la del pedido que entró
	// ahora, y si no (la tarea corre en segundo plano, después) la que haya publicada en la configuración.
	private string? Base()
	{
		// Outside a request, or when the request has no Host, the address comes from configuration
		// instead.
		HttpRequest? pedido = http.HttpContext?.Request;
		if (pedido is not null && pedido.Host.HasValue)
		{
			// Only the first value of a proxy's scheme list is used: "https, http" gives "https";
			// with no header the request's own scheme is kept.
			string? delante = pedido.Headers["X-Forwarded-Proto"].FirstOrDefault()?.Split(',')[0].Trim();
			return $"{(string.IsNullOrEmpty(delante) ? pedido.Scheme : delante)}://{pedido.Host}{pedido.PathBase}".TrimEnd('/');
		}
		string? publica = PortalPropioAgente.UrlPublicaApi(configuracion);
		// A blank or missing configured address yields null, which Subir turns into a relative
		// link.
		return string.IsNullOrWhiteSpace(publica) ? null : publica.TrimEnd('/');
	}

	private static ToolResult Mostrar(PlaygroundVitrinaResponseDTO v)
	{
		// Every `ver`, `cambiar`, `ordenar`, `quitar`, `prender` and `apagar` result passes
		// through here, so a service failure always becomes a tool error with the service's detail
		// when it has one.
		if (!v.Success) return ToolResult.Error(v.Error?.Detail ?? "No se pudo leer la vitrina.");
		StringBuilder s = new StringBuilder($"## Vitrina de la landing: {(v.Prendida ? "prendida" : "APAGADA")}\n\n");
		if (v.Demos.Count == 0) s.Append("No hay demos cargadas.\n");
		foreach (PlaygroundVitrinaDemoDTO d in v.Demos)
			s.Append($"- `{d.Id}` — {d.Nombre} (rubro `{d.Rubro}`): {(d.Lista ? "lista" : "NO ESTÁ LISTA: " + d.Falta)}, {d.Pantallas} de {d.PantallasDelRubro} pantallas, {d.TamanoMb} MB, cargada el {d.Cargada:dd/MM/yyyy HH:mm} por {d.Usuario}{(string.IsNullOrWhiteSpace(d.Archivo) ? "" : " desde " + d.Archivo)}{(string.IsNullOrWhiteSpace(d.Bajada) ? "" : ". Bajada: " + d.Bajada)}\n");
		s.Append("\n## Rubros del catálogo\n\n");
		foreach (PlaygroundVitrinaRubroDTO r in v.Rubros) s.Append($"- `{r.Id}` — {r.Nombre}: {r.Bajada}\n");
		// Besides the text, the state flag and the demo count go back as data for the caller to
		// read.
		return ToolResult.Ok(s.ToString(), new Dictionary<string, object?> { ["prendida"] = v.Prendida, ["demos"] = v.Demos.Count });
	}

	/// <summary>
	/// Hashes the action fingerprint with SHA-256 and keeps the first 10 hex characters after the
	/// tool prefix, so keys stay short and any change in the fingerprint gives a different key.
	/// </summary>
	private static string Clave(string huella) => "playground_vitrina:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(huella))).Substring(0, 10);
}
