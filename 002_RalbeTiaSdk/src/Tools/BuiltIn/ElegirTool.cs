using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Events;

namespace RalbeTia.Sdk.Tools.BuiltIn;

/// <summary>
/// Muestra al usuario una tarjeta con botones para que elija el dato entre opciones que el modelo
/// ya conoce. Se espera la respuesta: el agente sigue recién cuando el usuario elige o
/// escribe, o cuando vence la espera.
/// </summary>
/// <remarks>
/// Lo que devuelve al modelo es legible: las opciones que marcó, con su id, no un objeto.
/// </remarks>
public sealed class ElegirTool : IAgentTool
{
	public const string ToolName = "elegir";

	/// <summary>
	/// Cuánto espera el turno a que el usuario elija.
	/// </summary>
	public static readonly TimeSpan Espera = TimeSpan.FromMinutes(5);

	private const int MinOpciones = 2;
	private const int MaxOpciones = 8;

	private static readonly JsonSerializerOptions JsonOpciones = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
	};

	private readonly IEleccionPendiente _elecciones;

	/// <summary>Cada opción tal como se muestra y tal como queda para el modelo.</summary>
	private sealed record Opcion(string Id, string Texto, string? Detalle);

	public ElegirTool(IEleccionPendiente elecciones)
	{
		Descriptor = new ToolDescriptor
		{
			Name = ToolName,
			Description =
				"Muestra una tarjeta con botones para que el usuario elija entre opciones que YA\r\n" +
				"conocés. El portal espera hasta 5 minutos; el usuario también puede contestar\r\n" +
				"escribiendo otra cosa. Usala en vez de preguntar en prosa, y marcá con `recomendada`\r\n" +
				"la que elegirías vos.\r\n\r\n" +
				"`multiple` lo decidís vos. false (default): una sola, un toque alcanza. true: puede\r\n" +
				"marcar varias y confirmar. `minimo` y `maximo` acotan cuántas, solo si multiple es\r\n" +
				"true. Sirve para cuentas, comprobantes, pantallas, lo que tenga entre 2 y 8\r\n" +
				"alternativas concretas.\r\n\r\n" +
				"Cada opción: id (el dato que vas a usar, un NUMINT o un código), texto (lo que se\r\n" +
				"lee) y, si hace falta, detalle (CUIT, tipo, una línea corta).\r\n\r\n" +
				"No la uses para una pregunta abierta ni para inventar opciones. Si no elige a\r\n" +
				"tiempo, seguí sin repetir la lista.\r\n\r\n" +
				"También es la única confirmación válida para borrar o mandar cosas a otras personas:\r\n" +
				"si otra tool te rechaza pidiendo confirmación, te da el id exacto de la opción que\r\n" +
				"confirma; usalo tal cual y dejá que el usuario haga el clic.",
			ParametersSchema = new JsonObject
			{
				["type"] = "object",
				["properties"] = new JsonObject
				{
					["pregunta"] = new JsonObject
					{
						["type"] = "string",
						["description"] = "Una frase. Qué tiene que elegir.",
					},
					["multiple"] = new JsonObject
					{
						["type"] = "boolean",
						["description"] =
							"true = puede marcar varias y confirmar. false = una sola, un toque. Default false.",
					},
					["minimo"] = new JsonObject
					{
						["type"] = "integer",
						["description"] = "Mínimo a marcar si multiple es true. Default 1.",
					},
					["maximo"] = new JsonObject
					{
						["type"] = "integer",
						["description"] = "Máximo a marcar si multiple es true. Default: todas.",
					},
					["recomendada"] = new JsonObject
					{
						["type"] = "string",
						["description"] = "id de la opción que recomendás. El portal la marca. Opcional.",
					},
					["opciones"] = new JsonObject
					{
						["type"] = "array",
						["description"] = "Entre 2 y 8. id, texto y detalle opcional.",
						["items"] = new JsonObject
						{
							["type"] = "object",
							["properties"] = new JsonObject
							{
								["id"] = new JsonObject { ["type"] = "string" },
								["texto"] = new JsonObject { ["type"] = "string" },
								["detalle"] = new JsonObject { ["type"] = "string" },
							},
							["required"] = new JsonArray("id", "texto"),
						},
					},
				},
				["required"] = new JsonArray("pregunta", "opciones"),
			},
			Category = ToolCategory.Lectura,
			RequiredCapability = "agent.usar",
			Limits = new ToolLimits(MaxResultChars: 4000, TimeoutSeconds: 315),
		};

		_elecciones = elecciones;
	}

	public ToolDescriptor Descriptor { get; }

	public string DescribeCall(JsonElement arguments) =>
		ToolArguments.GetBool(arguments, "multiple") == true
			? "Esperando que marques las opciones"
			: "Esperando que elijas una";

	public async Task<ToolResult> ExecuteAsync(
		JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
	{
		var pregunta = ToolArguments.GetString(arguments, "pregunta")?.Trim();
		if (string.IsNullOrWhiteSpace(pregunta))
			return ToolResult.Error("Falta la pregunta.");

		var opciones = LeerOpciones(arguments);
		if (opciones.Count < MinOpciones || opciones.Count > MaxOpciones)
			return ToolResult.Error($"Hacen falta entre {MinOpciones} y {MaxOpciones} opciones.");

		var multiple = ToolArguments.GetBool(arguments, "multiple") == true;
		var minimo = multiple ? Math.Clamp(ToolArguments.GetInt(arguments, "minimo") ?? 1, 1, opciones.Count) : 1;
		var maximo = multiple
			? Math.Clamp(ToolArguments.GetInt(arguments, "maximo") ?? opciones.Count, minimo, opciones.Count)
			: 1;

		// Una recomendación que no está en la lista se ignora en silencio: no es un error de la
		// elección en sí, y dejarla afuera es mejor que no mostrar opciones.
		var recomendada = ToolArguments.GetString(arguments, "recomendada")?.Trim();
		if (!opciones.Any(o => string.Equals(o.Id, recomendada, StringComparison.Ordinal)))
			recomendada = null;

		var id = Guid.NewGuid().ToString("N");
		_elecciones.Abrir(
			id,
			context.Emitter.SessionId,
			context.Principal.Usuario,
			opciones.Select(o => o.Id).ToList(),
			minimo,
			maximo);

		await context.Emitter.EmitFactAsync(
				AgentEventType.ChoiceRequest,
				new Dictionary<string, object?>
				{
					["id"] = id,
					["pregunta"] = pregunta,
					["multiple"] = multiple,
					["minimo"] = minimo,
					["maximo"] = maximo,
					["opciones"] = JsonSerializer.Serialize(opciones, JsonOpciones),
					["espera"] = (int)Espera.TotalSeconds,
					["recomendada"] = recomendada,
				},
				cancellationToken,
				AgentEventAudience.User)
			.ConfigureAwait(false);

		RespuestaEleccion? respuesta;
		using (context.Budget?.EsperarDelegacion())
		{
			respuesta = await _elecciones.EsperarAsync(id, Espera, cancellationToken)
				.ConfigureAwait(false);
		}

		// Escribió en vez de elegir: la respuesta vale igual, solo que la dio por escrito.
		var texto = respuesta?.Texto;
		if (!string.IsNullOrEmpty(texto))
			return ToolResult.Ok(
				$"No eligió ninguna opción; contestó: «{texto}». Seguí con eso.");

		var elegidas = respuesta?.Opciones;
		if (elegidas == null || elegidas.Count == 0)
			return ToolResult.Ok(
				$"No eligió ninguna opción en {(int)Espera.TotalMinutes} minutos. No repitas la lista: " +
				"si seguís sin poder, decilo y continuá.");

		var sb = new StringBuilder();
		sb.Append(elegidas.Count == 1 ? "Eligió" : "Eligió estas").Append(":\n");
		foreach (var elegida in elegidas)
		{
			var opcion = opciones.First(o => o.Id == elegida);
			sb.Append("- ").Append(opcion.Id).Append(": ").Append(opcion.Texto).Append('\n');
		}
		sb.Append("Seguí con ").Append(elegidas.Count == 1 ? "ese dato" : "esos datos").Append('.');

		return ToolResult.Ok(
			sb.ToString(),
			facts: new Dictionary<string, object?> { ["opciones"] = string.Join(",", elegidas) });
	}

	/// <summary>
	/// Lee las opciones del argumento. Tolera que venga como array o como string serializado: hay
	/// proveedores que entregan los arrays anidados como texto JSON y no como array real.
	/// </summary>
	private static List<Opcion> LeerOpciones(JsonElement arguments)
	{
		if (!arguments.TryGetProperty("opciones", out var raw)) return [];

		if (raw.ValueKind == JsonValueKind.String)
		{
			var bruto = raw.GetString();
			if (string.IsNullOrWhiteSpace(bruto)) return [];
			try
			{
				using var doc = JsonDocument.Parse(bruto);
				raw = doc.RootElement.Clone();
			}
			catch (JsonException)
			{
				return []; // el conteo obligatorio dará el error legible
			}
		}

		if (raw.ValueKind != JsonValueKind.Array) return [];

		var lista = new List<Opcion>();
		var ids = new HashSet<string>(StringComparer.Ordinal);
		foreach (var item in raw.EnumerateArray())
		{
			// `opciones` viene del modelo: leer propiedades de un elemento que no es objeto
			// tiraría InvalidOperationException y cortaría el turno entero. Las entradas que no arman
			// una opción válida se saltean.
			if (item.ValueKind != JsonValueKind.Object) continue;

			var id = Texto(item, "id");
			var texto = Texto(item, "texto");
			var detalle = Texto(item, "detalle");
			if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(texto)) continue;
			if (!ids.Add(id)) continue; // dos opciones con el mismo id no las distingue nadie

			lista.Add(new Opcion(id, texto, string.IsNullOrWhiteSpace(detalle) ? null : detalle));
		}
		return lista;
	}

	private static string Texto(JsonElement item, string nombre) =>
		!item.TryGetProperty(nombre, out var valor)
			? ""
			: (valor.ValueKind == JsonValueKind.String ? valor.GetString() : valor.ToString())?
				.Trim().Trim('"') ?? "";
}
