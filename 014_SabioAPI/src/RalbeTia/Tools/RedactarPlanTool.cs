/*
 * Turns the model's closing call into a saved, versioned plan and tells the model how to end its
 * answer. The title is checked first, then three cases return without saving: something was
 * already saved this turn, the rows are all done, or there is nothing to plan. After that the
 * "no_se_hace" and "decisiones" arguments are validated, and any bad entry aborts the call before
 * anything is stored. Rows and cards come from PlanIAComposer, and the earlier plan for the same
 * alias, user and session comes from PlanIAStore. A saved plan is composed, one event is emitted
 * per card still to save, then the plan event, and finally the text reply.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// El último paso del plan de configuración: el servidor le pone los pasos a
/// lo que esta sesión pidió y resume, y el modelo agrega lo que no salió de las
/// tarjetas — lo pedido que no entró, y las decisiones que el humano toma antes
/// de grabar, con las alternativas.
/// </summary>
public sealed class RedactarPlanTool(
	PlanIAStore planes,
	PlanIAComposer composer) : IAgentTool
{
	public const string ToolName = "redactar_plan";

	/// <summary>
	/// Only "titulo" is required by the schema, so either array may be absent. Arreglo turns an
	/// absent array into an empty list. Results are capped at 6000 characters and calls at 30
	/// seconds.
	/// </summary>
	public ToolDescriptor Descriptor { get; } = new()
	{
		Name = ToolName,
		Description = """
			Sólo si en este turno quedaron renglones en tarjetas de configuración (casos de uso,
			parámetros), comprobantes, cuentas y vendedores o usuarios. Facturas, conciliaciones,
			listas de precios, informes y tableros tienen su propia tarjeta y no llevan plan.

			Cierra el plan que el humano lee arriba de las tarjetas. Los PASOS no los escribís vos: el servidor los arma
			desde los renglones de las tarjetas, así que el plan dice exactamente lo que el
			botón Grabar aplica. Vos ponés tres cosas:

			`titulo`: una línea.

			`no_se_hace`: cada punto del pedido que ninguna tool dejó armado, con `que` (en
			palabras del usuario) y `motivo` (la negativa concreta: la pantalla no existe, el
			comportamiento no está en el catálogo, la tool rechazó el código). Todo lo que el
			usuario pidió y no tiene renglón va acá. Nada de "se hará después" ni "queda
			pendiente de implementación" disfrazado de paso.

			`decisiones`: sólo cuando una tool dejó dos salidas válidas sobre un renglón
			(reusar o editar un tipo que difiere, dos bocas posibles). Cada una con `texto`,
			`opciones` (dos a cinco; vacío es Sí/No) y `sobre`: el código o destino del renglón
			al que se refiere. Una decisión sin renglón detrás se rechaza. No preguntes lo que
			el humano ya dijo ni pidas confirmar el plan entero: para eso está Grabar.

			Llamala una vez por turno, después de juntar a todos, y antes de cerrar. Si hay que
			corregirlo, volvé a llamarla: reemplaza al anterior.
			""",
		ParametersSchema = new JsonObject
		{
			["type"] = "object",
			["properties"] = new JsonObject
			{
				["titulo"] = new JsonObject
				{
					["type"] = "string",
					["description"] = "Una línea, como título de la tarjeta."
				},
				["no_se_hace"] = new JsonObject
				{
					["type"] = "array",
					["description"] = "Lo pedido que no quedó en ninguna tarjeta, con el motivo concreto. Vacío si todo quedó.",
					["items"] = new JsonObject
					{
						["type"] = "object",
						["properties"] = new JsonObject
						{
							["que"] = new JsonObject { ["type"] = "string", ["description"] = "Qué pidió el usuario." },
							["motivo"] = new JsonObject { ["type"] = "string", ["description"] = "Por qué no: la negativa concreta." }
						},
						["required"] = new JsonArray("que", "motivo")
					}
				},
				["decisiones"] = new JsonObject
				{
					["type"] = "array",
					["description"] = "Lo que el humano decide antes de grabar, atado a un renglón. Vacío si no hay.",
					["items"] = new JsonObject
					{
						["type"] = "object",
						["properties"] = new JsonObject
						{
							["texto"] = new JsonObject { ["type"] = "string", ["description"] = "La pregunta, en una línea." },
							["opciones"] = new JsonObject
							{
								["type"] = "array",
								["items"] = new JsonObject { ["type"] = "string" },
								["description"] = "De dos a cinco alternativas concretas. Vacío es Sí / No."
							},
							["sobre"] = new JsonObject { ["type"] = "string", ["description"] = "Código o destino del renglón al que se refiere." }
						},
						["required"] = new JsonArray("texto", "sobre")
					}
				}
			},
			["required"] = new JsonArray("titulo")
		},
		Category = ToolCategory.Business,
		RequiredCapability = "agent.usar",
		Limits = new ToolLimits(MaxResultChars: 6000, TimeoutSeconds: 30)
	};

	public string DescribeCall(JsonElement arguments) => "Cerrando el plan";

	/// <summary>
	/// Every error return happens before GuardarPlan, so a rejected call never stores or emits
	/// anything. The model is expected to correct its arguments and call again.
	/// </summary>
	public async Task<ToolResult> ExecuteAsync(
		JsonElement arguments,
		ToolExecutionContext context,
		CancellationToken cancellationToken)
	{
		// A missing or whitespace-only title trims to "" and is rejected here.
		var titulo = (ToolArguments.GetString(arguments, "titulo") ?? "").Trim();
		if (titulo.Length == 0)
		{
			return ToolResult.Error("Falta el título del plan.");
		}

		// Si en este turno ya se grabó, no se arma un plan sobre lo grabado.
		if (context.Registro?.HuboGrabacion(0) == true)
		{
			// A null Registro compares as not true, so the call goes on as if nothing had been
			// saved.
			return ToolResult.Ok(
				"Sin plan: en este turno ya se grabó. Cerrá contando lo que quedó grabado, tal como lo devolvió el especialista.");
		}

		// The session id, together with alias and user, is the key for both reading the earlier
		// plan and saving the new one.
		var session = context.Emitter.SessionId;
		// The live rows are read with AliasDatos, while the plan store below is keyed by Alias;
		// GuardarPlan receives both.
		var vivos = composer.Renglones(context.Principal.AliasDatos, context.Principal.Usuario);
		var previa = planes.PorSesion(context.Principal.Alias, context.Principal.Usuario, session);
		// Once a plan for this session holds cards, a later call reuses those same cards instead
		// of recomputing them from the live rows. An empty saved list falls back to the live
		// cards.
		var tarjetas = previa?.Tarjetas is { Count: > 0 } guardadas
			? guardadas
			: composer.TarjetasVivas(vivos);
		// With no earlier plan, an empty snapshot is passed, so DelHilo works from the cards and
		// the live rows alone.
		var delHilo = PlanIAComposer.DelHilo(tarjetas, previa?.Foto ?? new List<PlanIARenglon>(), vivos);

		// Hay renglones del hilo pero ninguno pendiente y nada que no se haga.
		if (delHilo.Count > 0 &&
			!vivos.Any(r => !r.Hecho) &&
			!Arreglo(arguments, "no_se_hace").Any())
		{
			// Sin nada que cerrar: no se inventa un plan en blanco ni se afirma
			// una carga que no pasó. Cada especialista devolvió lo suyo.
			return ToolResult.Ok(
				"Sin plan: no hay renglones pendientes. Cerrá contando lo que devolvió cada especialista tal como lo dijo: lo preparado, como preparado para revisar y publicar; lo grabado, como grabado.");
		}

		// The earlier check counted raw entries, so an entry with a blank "que" still blocks the
		// no-pending-rows exit and is only dropped here. For example, [{"que":""}] with every row
		// done leads on to the next check instead of the early reply.
		var noSeHace = new List<AgentPlanNoSeHaceDTO>();
		foreach (var item in Arreglo(arguments, "no_se_hace"))
		{
			var que = ToolArguments.GetString(item, "que")?.Trim();
			var motivo = ToolArguments.GetString(item, "motivo")?.Trim();
			if (string.IsNullOrWhiteSpace(que))
			{
				continue;
			}
			// A point with a "que" but no motive fails the whole call, not only that entry.
			if (string.IsNullOrWhiteSpace(motivo))
			{
				return ToolResult.Error($"«{que}» va sin motivo. Cada punto que no se hace lleva la negativa concreta.");
			}
			noSeHace.Add(new AgentPlanNoSeHaceDTO { Que = que, Motivo = motivo });
		}

		// Sin renglones del hilo y sin puntos que no se hacen no hay plan que armar.
		if (delHilo.Count == 0 && noSeHace.Count == 0)
		{
			// Neither a thread row nor a valid point is left. This reply tells the model not to
			// claim anything was saved.
			return ToolResult.Ok(
				"No hace falta plan: ningún especialista dejó renglones de plan. Si alguno dejó su propia tarjeta (una factura, un informe, un tablero), ya está ahí, preparada para revisar y grabar. Cerrá con lo que devolvió cada especialista, sin decir que quedó grabado.");
		}

		// Una decisión sin renglón detrás no decide nada: el botón no la lleva a
		// una aplicación. Se rechaza para que el modelo la ate a uno.
		var decisiones = new List<AgentPlanDecisionDTO>();
		// Orphan decisions are gathered rather than failing at the first one, so the error below
		// names every one of them in a single reply.
		var huerfanas = new List<string>();
		foreach (var item in Arreglo(arguments, "decisiones"))
		{
			// A decision may arrive as a bare string. It is then taken as the text and gets an
			// empty "sobre", and NombraRenglon decides whether that passes.
			var texto = item.ValueKind == JsonValueKind.String
				? item.GetString()?.Trim()
				: ToolArguments.GetString(item, "texto")?.Trim();
			if (string.IsNullOrWhiteSpace(texto))
			{
				continue;
			}
			var sobre = item.ValueKind == JsonValueKind.Object
				? ToolArguments.GetString(item, "sobre")?.Trim() ?? ""
				: "";
			// A decision is accepted only if its "sobre" names one of this thread's rows as judged
			// by NombraRenglon. Anything else becomes an orphan.
			if (!PlanIAComposer.NombraRenglon(delHilo, sobre))
			{
				huerfanas.Add(texto);
				continue;
			}
			var opciones = new List<string>();
			// Options are read only from object items. Non-string and blank entries are skipped
			// and at most five are kept: seven strings keep the first five. No minimum is
			// enforced, so an empty list is stored as is.
			if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("opciones", out var lista) &&
				lista.ValueKind == JsonValueKind.Array)
			{
				foreach (var opcion in lista.EnumerateArray())
				{
					var valor = opcion.ValueKind == JsonValueKind.String ? opcion.GetString()?.Trim() : null;
					if (!string.IsNullOrWhiteSpace(valor) && opciones.Count < 5)
					{
						opciones.Add(valor);
					}
				}
			}
			decisiones.Add(new AgentPlanDecisionDTO { Texto = texto, Opciones = opciones, Sobre = sobre });
		}
		if (huerfanas.Count > 0)
		{
			return ToolResult.Error(
				"Estas decisiones no nombran un renglón pendiente de ninguna tarjeta: " +
				string.Join(" | ", huerfanas) + ". " +
				"Si es algo que falta configurar, pedíselo al especialista para que deje el renglón; " +
				"si no se puede configurar, va a no_se_hace; si ya lo dijo el humano, no se pregunta.");
		}

		// The plan is stored with the cards chosen above and the thread rows. The stored result,
		// not the raw DTO, is what gets composed and reported.
		var guardado = planes.GuardarPlan(
			context.Principal.Alias,
			context.Principal.AliasDatos,
			context.Principal.Usuario,
			session,
			new AgentPlanDTO
			{
				Titulo = titulo,
				NoSeHace = noSeHace,
				Decisiones = decisiones
			},
			tarjetas,
			delHilo);
		var plan = composer.Componer(guardado);
		// Cada tarjeta que queda por grabar se anuncia antes del plan.
		foreach (var pendiente in composer.TarjetasPorGrabar(
			context.Principal.AliasDatos, context.Principal.Usuario, tarjetas))
		{
			// Each card event carries the card type, its id, its revision, its count and the
			// account description.
			await context.Emitter.EmitFactAsync(
				AgentEventType.TarjetaPorConfirmar,
				new Dictionary<string, object?>
				{
					["tipo"] = pendiente.Tipo,
					["propuesta"] = pendiente.Id,
					["renglones"] = pendiente.Revision,
					["cantidad"] = pendiente.Cantidad,
					["cuentaDescripcion"] = pendiente.Descripcion
				},
				cancellationToken).ConfigureAwait(false);
		}
		// El plan va a la conversación armado desde las tarjetas, igual que lo lee
		// la pantalla.
		await context.Emitter.EmitFactAsync(
			AgentEventType.PlanRedactado,
			new Dictionary<string, object?>
			{
				["plan"] = plan.Id,
				["titulo"] = plan.Titulo,
				["resumen"] = plan.Resumen,
				["revision"] = plan.Revision,
				["decisiones"] = plan.Decisiones.Count
			},
			cancellationToken).ConfigureAwait(false);

		// The reply embeds the composed summary and Markdown. Its metadata gives the plan id and
		// revision, matching the PlanRedactado event.
		return ToolResult.Ok(
			$"Plan cerrado (revisión {plan.Revision}, {decisiones.Count} decisión(es) pendiente(s)). " +
			"Esto es lo que ve el humano, armado desde las tarjetas:\n\n" +
			plan.Resumen + "\n\n" + $"{plan.Markdown}\n\n" +
			"El usuario ve eso en una tarjeta arriba de tu respuesta: el resumen, cada cambio, las decisiones y lo que no se hace con su motivo. No lo listes ni lo resumas (nada de «Grupos», «Usuarios» ni «Lo que no entró»), y si quedaron decisiones no las vuelvas a preguntar: se contestan en la tarjeta.\n\n" +
			"En tu ## Conclusión no lo repitas: una oración en negrita y, si algún especialista marcó líneas «Para el usuario:» (lo que ya estaba, a quién afecta, qué pasa con lo ya cargado, por qué lo hace otro oficio), debajo una o dos líneas en criollo con eso, sin el rótulo, sin casilleros ni claves. No prometas nada que no esté arriba.",
			new Dictionary<string, object?> { ["plan"] = plan.Id, ["revision"] = plan.Revision });
	}

	/// <summary>
	/// Los campos array llegan como array JSON o, si el modelo escribe el valor
	/// como texto, *como su serialización*: se desempaca y se recorre igual.
	/// </summary>
	private static List<JsonElement> Arreglo(JsonElement args, string nombre)
	{
		// Non-object arguments or a missing field both yield an empty list.
		if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(nombre, out var campo))
		{
			return new List<JsonElement>();
		}

		// A string counts as an array only if it starts with '[' after trimming. For example,
		// "[{\"que\":\"a\",\"motivo\":\"b\"}]" yields one element, while any other text yields
		// none.
		if (campo.ValueKind == JsonValueKind.String)
		{
			var raw = (campo.GetString() ?? "").Trim();
			if (!raw.StartsWith('['))
			{
				return new List<JsonElement>();
			}
			try
			{
				using var doc = JsonDocument.Parse(raw);
				// The elements are cloned because the parsed document is disposed when this block
				// ends.
				return doc.RootElement.EnumerateArray().Select(e => e.Clone()).ToList();
			}
			catch (JsonException)
			{
				// Malformed text is treated as an empty array, so its items are silently ignored.
				return new List<JsonElement>();
			}
		}

		// Numbers, objects, booleans and null all yield an empty list.
		return campo.ValueKind == JsonValueKind.Array
			? campo.EnumerateArray().Select(e => e).ToList()
			: new List<JsonElement>();
	}
}
