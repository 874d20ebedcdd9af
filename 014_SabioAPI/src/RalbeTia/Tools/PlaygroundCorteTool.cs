/*
 * Runs the chat agent's tool for the historical cut of a Playground client database: diagnosing a
 * cut date, starting the background job, and reporting, resuming, pausing or cancelling it.
 * ExecuteAsync checks access first and then branches on `accion`. Diagnosing and starting resolve
 * the source alias and date and ask PlaygroundCorte for a diagnosis, and a job is started only
 * when that diagnosis allows it and `pedido_explicito` is true. The other actions find the job
 * through Trabajo and hand it to PlaygroundMotor. Start and resume results go through
 * PlaygroundDespertar, and the texts the model reads come from TextoDiagnostico and TextoTrabajo.
 */
using SabioAPI.Interfaces;
using SabioAPI.Services.Playground;
using SabioAPI.Services.Playground.Fabrica;
using QuataTia.DTOs.Playground;
using RalbeTia.Sdk.Tools;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Corte histórico de una base del Playground: arma una base histórica (todo hasta un fin de mes) y una
/// producción (lo posterior más los saldos iniciales). Trabajo pesado y en segundo plano: arrancado por el chat,
/// el aviso llega a la charla; el estado lista los pasos, el cuadre y la bitácora.
/// </summary>
public sealed class PlaygroundCorteTool : IAgentTool
	{
	/// <summary>
	/// Resolves source aliases (through PlaygroundToolBase.AliasDe) and looks up demo records for
	/// NombreDe.
	/// </summary>
	private IPlaygroundService playground;

	/// <summary>
	/// Diagnoses a source base for a date and supplies the display name used in a new job's title.
	/// </summary>
	private PlaygroundCorte corte;

	/// <summary>
	/// Holds the long-running jobs: starts, finds, lists, resumes, pauses and cancels them, and
	/// reads their log.
	/// </summary>
	private PlaygroundMotor motor;

	/// <summary>
	/// Only handed to PlaygroundToolBase.SinAcceso for the access check at the top of ExecuteAsync.
	/// </summary>
	private Microsoft.Extensions.Configuration.IConfiguration configuracion;

	/// <summary>
	/// Gives NumeroUsuario the current request, whose "UserId" claim supplies the numeric user id
	/// passed to the motor.
	/// </summary>
	private Microsoft.AspNetCore.Http.IHttpContextAccessor http;

	/// <summary>
	/// Wraps the start and resume results so that a notice reaches this conversation when the job
	/// ends.
	/// </summary>
	private PlaygroundDespertar despertar;

	/// <summary>
	/// The tool name under which the descriptor is published.
	/// </summary>
	public const string ToolName = "playground_corte";

	public PlaygroundCorteTool
		(
		IPlaygroundService playground,
		PlaygroundCorte corte,
		PlaygroundMotor motor,
		Microsoft.Extensions.Configuration.IConfiguration configuracion,
		Microsoft.AspNetCore.Http.IHttpContextAccessor http,
		PlaygroundDespertar despertar)
		{
		this.playground = playground;
		this.corte = corte;
		this.motor = motor;
		this.configuracion = configuracion;
		this.http = http;
		this.despertar = despertar;
		// The description and schema are what the model reads to choose arguments. The schema
		// requires only `accion`, and its enum lists the same six values ExecuteAsync accepts;
		// every other argument is checked per action at run time.
		var descriptor = new ToolDescriptor {
		Name = ToolName,
		Description = "Corte histórico de una base de cliente del Playground (copia de trabajo, preparación o migración). La base de\r\norigen NO se toca, salvo la que se subió para cortar (la fábrica con `tipo: corte`), que pasa a ser la producción y\r\ndeja de estar: el corte arma en Bases de clientes una histórica (todo hasta un fin de mes) y\r\nuna producción (lo posterior más los saldos iniciales de stock, cuentas corrientes y libro banco al día siguiente),\r\ncon un cuadre que frena si los saldos no dan. Corre en segundo plano y se retoma si se corta. `accion`:\r\n- `diagnosticar` (demo, fecha opcional): no toca nada. Sin fecha trae el rango de fechas de la base y las fechas\r\n  de corte que convienen con cuántos asientos van a cada lado (no hace falta consultar la base para elegirla). Con\r\n  fecha dice si se puede (CORTEHISTO completo, fin de mes, lugar) y cuánto queda de cada lado. Usala siempre antes\r\n  de `iniciar`.\r\n- `iniciar` (demo, fecha, reglas_extra opcional): arranca el corte. Es pesado (pone al Firebird a trabajar\r\n  minutos): sólo con `pedido_explicito: true` si el usuario lo pidió con sus palabras.\r\n- `estado` (demo o trabajo): los pasos, en qué va, el cuadre y lo que dejó (las dos bases nuevas, los saldos\r\n  iniciales y cuántos asientos tiene cada una): con eso se cuenta el resultado, sin consultar las bases.\r\n- `retomar` (trabajo; `seguir_sin_cuadre: true` sólo si el usuario aceptó seguir con diferencias), `pausar`, `cancelar`.\r\n`reglas_extra`: tablas propias de esta base que la regla general no corta (el diagnóstico de `estado` las lista\r\ncomo \"tablas sin regla\"), como objeto tabla → columna de fecha: {\"PESAJES\": \"FECHA\"}.",
		ParametersSchema = new JsonObject{ ["type"] = "object", ["properties"] = new JsonObject{ ["accion"] = new JsonObject{ ["type"] = "string", ["enum"] = new JsonArray("diagnosticar", "iniciar", "estado", "retomar", "pausar", "cancelar") }, ["demo"] = new JsonObject{ ["type"] = "string", ["description"] = "Alias o nombre de la base de cliente de origen." }, ["fecha"] = new JsonObject{ ["type"] = "string", ["description"] = "Fecha de corte, último día de un mes (dd/MM/yyyy o yyyy-MM-dd)." }, ["trabajo"] = new JsonObject{ ["type"] = "string", ["description"] = "Id del trabajo de corte (lo devuelve iniciar o estado)." }, ["reglas_extra"] = new JsonObject{ ["type"] = "object", ["description"] = "Tabla → columna de fecha, para tablas propias de esta base." }, ["pedido_explicito"] = new JsonObject{ ["type"] = "boolean", ["description"] = "true sólo si el usuario pidió el corte con sus palabras." }, ["seguir_sin_cuadre"] = new JsonObject{ ["type"] = "boolean", ["description"] = "Al retomar uno que no cuadró: seguir igual (sólo si el usuario lo aceptó)." } }, ["required"] = new JsonArray("accion") },
		Category = ToolCategory.Tool,
		RequiredCapability = "agent.playground",
		RequiereAlcanceEmpresa = true,
		Sondeo = true,
		Limits = new ToolLimits(10000, 120) };
		this.Descriptor = descriptor;
	}

	/// <summary>
	/// Set once in the constructor and never replaced.
	/// </summary>
	public ToolDescriptor Descriptor
		{
		get;
		}

	/// <summary>
	/// Builds the short progress label for a call. Any `accion` other than iniciar or diagnosticar
	/// gets the generic label. A missing `demo` just leaves the sentence ending after "de", because
	/// concatenating a null string adds nothing.
	/// </summary>
	public string DescribeCall(JsonElement arguments)
		{
		string accion = ToolArguments.GetString(arguments, "accion");
		string result;
		if (!(accion == "iniciar"))
		{
			if (!(accion == "diagnosticar"))
			{
				result = "Mirando el corte histórico";
			}
			else
			{
				result = "Diagnosticando el corte de " + ToolArguments.GetString(arguments, "demo");
			}
		}
		else
		{
			result = "Arrancando el corte histórico de " + ToolArguments.GetString(arguments, "demo");
		}
		return result;
	}

	public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
		{
		// A non-null result means access is denied, and it is returned as is before any argument
		// is read.
		ToolResult sinAcceso = PlaygroundToolBase.SinAcceso(this.configuracion, context);
		ToolResult result;
		if (sinAcceso != null)
		{
			result = sinAcceso;
		}
		else
		{
			// A missing `accion` becomes "", which matches no branch and ends in the error that
			// lists the valid values.
			string accion = ToolArguments.GetString(arguments, "accion") ?? "";
			// The user name is passed to every motor call that acts on a job.
			string usuario = context.Principal.Usuario;
			if (!(accion == "diagnosticar" || accion == "iniciar"))
			{
				if (!(accion == "estado"))
				{
					if (!(accion == "retomar"))
					{
						if (!(accion == "pausar"))
						{
							if (!(accion == "cancelar"))
							{
								result = ToolResult.Error("`accion` tiene que ser diagnosticar, iniciar, estado, retomar, pausar o cancelar.");
							}
							else
							{
								// Cancelling needs an existing job. CancelarAsync returns false
								// when the job is unknown or already finished.
								PlaygroundTrabajoLargoDTO trabajo = this.Trabajo(arguments, out string error);
								if (trabajo == null)
								{
									result = ToolResult.Error(error);
								}
								else
								{
									bool cancelado = await this.motor.CancelarAsync(trabajo.Id, usuario, cancellationToken);
									result = (cancelado ? ToolResult.Ok("Cancelado: se descarta lo que armó; la base de origen queda como estaba.") : ToolResult.Error("Ese corte no existe o ya terminó."));
								}
							}
						}
						else
						{
							PlaygroundTrabajoLargoDTO trabajo = this.Trabajo(arguments, out string error);
							// Pausar returns false unless the job is running. The pause takes
							// effect after the current step, and the job resumes from that point.
							result = ((trabajo == null) ? ToolResult.Error(error) : (this.motor.Pausar(trabajo.Id, usuario) ? ToolResult.Ok("Se pausa al terminar lo que está haciendo; después se retoma desde ahí.") : ToolResult.Error("Ese corte no está corriendo.")));
						}
					}
					else
					{
						PlaygroundTrabajoLargoDTO trabajo = this.Trabajo(arguments, out string error);
						if (trabajo == null)
						{
							result = ToolResult.Error(error);
						}
						else
						{
							// Only an explicit true builds the options dictionary. A missing or
							// false flag sends null, so a job that did not balance is not forced
							// on.
							bool? seguirSinCuadre = ToolArguments.GetBool(arguments, "seguir_sin_cuadre");
							Dictionary<string, string> opciones = (!seguirSinCuadre.GetValueOrDefault()) ? null : new Dictionary<string, string>
							{
								["seguir_sin_cuadre"] = "1"
							};
							string mensaje;
							// Retomar returns null on failure and puts the reason in mensaje, with
							// a generic text when mensaje is null. It also receives the numeric id
							// from NumeroUsuario, which is 0 when no claim is available.
							PlaygroundTrabajoLargoDTO retomado = this.motor.Retomar(trabajo.Id, usuario, this.NumeroUsuario(), opciones, out mensaje);
							// The message names the first step whose Estado is not "hecho". If
							// every step is done, the null title leaves the quotes empty.
							result = ((retomado == null) ? ToolResult.Error(mensaje ?? "No se pudo retomar.") : this.despertar.Registrar(context, ToolResult.Ok("Retomado desde «" + retomado.Pasos.FirstOrDefault((PlaygroundPasoDTO p) => p.Estado != "hecho")?.Titulo + "»; cuando termine te llega el aviso en esta charla.", PlaygroundCorteTool.Hechos(retomado))));
						}
					}
				}
				else
				{
					PlaygroundTrabajoLargoDTO trabajo = this.Trabajo(arguments, out string error);
					// The status text includes the last 12 log lines, and each new base alias is
					// rendered through NombreDe with this job's id. The structured data carries
					// only the job state.
					result = ((trabajo == null) ? ToolResult.Error(error) : ToolResult.Ok(PlaygroundCorteTool.TextoTrabajo(trabajo, this.motor.LeerBitacora(trabajo.Id, 12), (string l) => this.NombreDe(l, trabajo.Id)), new Dictionary<string, object>
					{
						["estado"] = trabajo.Estado
					}));
				}
			}
			else
			{
				// A failed alias lookup is returned unchanged, so diagnosing and starting never
				// run against an unresolved base.
				string @alias = PlaygroundToolBase.AliasDe(this.playground, arguments, "demo", out ToolResult errorAlias);
				if (errorAlias != null)
				{
					result = errorAlias;
				}
				else
				{
					DateTime fecha;
					bool hayFecha = PlaygroundCorteTool.Fecha(ToolArguments.GetString(arguments, "fecha"), out fecha);
					// Starting needs a date, but diagnosing without one is allowed. Passing null
					// makes the diagnosis return the date range and suggested dates.
					if (!hayFecha && accion == "iniciar")
					{
						result = ToolResult.Error("Falta la fecha de corte (el último día de un mes, por ejemplo 31/12/2024).");
					}
					else if (!hayFecha)
					{
						PlaygroundCorteDiagnosticoDTO diagnostico = await this.corte.DiagnosticarAsync(@alias, null, cancellationToken, null);
						result = ToolResult.Ok(PlaygroundCorteTool.TextoDiagnostico(diagnostico));
					}
					else
					{
						PlaygroundCorteDiagnosticoDTO diagnostico = await this.corte.DiagnosticarAsync(@alias, fecha, cancellationToken, null);
						string texto = PlaygroundCorteTool.TextoDiagnostico(diagnostico);
						// With a date, diagnosing returns Ok or Error according to Puede. A start
						// whose diagnosis fails returns the same text as an error, so a job always
						// begins right after a passing diagnosis.
						if (accion == "diagnosticar" || !diagnostico.Puede)
						{
							result = (diagnostico.Puede ? ToolResult.Ok(texto) : ToolResult.Error(texto));
						}
						else
						{
							bool? pedidoExplicito = ToolArguments.GetBool(arguments, "pedido_explicito");
							// A missing flag counts as false. The diagnosis text is still
							// returned, with a note on how to start the job.
							if (!pedidoExplicito.GetValueOrDefault())
							{
								result = ToolResult.Ok(texto + "\nNo lo arranqué: es pesado. Arrancalo con `pedido_explicito: true` sólo si el usuario lo pidió con sus palabras.");
							}
							else
							{
								// The job options carry the source alias, the date in invariant
								// ISO form (31/12/2024 becomes "2024-12-31") and the extra rules
								// as JSON, or "" when there are none.
								Dictionary<string, string> reglas = PlaygroundCorteTool.Reglas(arguments);
								PlaygroundTrabajoLargoDTO iniciado = this.motor.Iniciar("corte", PlaygroundCorte.Titulo(this.corte.NombreDe(@alias), fecha), @alias, new Dictionary<string, string>
								{
									["origen"] = @alias,
									["fecha"] = fecha.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
									["reglas"] = ((reglas.Count > 0) ? JsonSerializer.Serialize(reglas) : "")
								}, usuario, this.NumeroUsuario());
								// Hechos attaches the job id, and the queue id when there is one,
								// so later `estado` or `retomar` calls can name the job.
								result = this.despertar.Registrar(context, ToolResult.Ok(texto + "\nArrancó el corte (trabajo `" + iniciado.Id + "`). Corre en segundo plano y se ve en la ficha de la base; cuando termine te llega el aviso en esta charla (no hace falta esperarlo). Mientras, `estado` dice cómo va.", PlaygroundCorteTool.Hechos(iniciado)));
							}
						}
					}
				}
			}
		}
		return result;
		}

	/// <summary>
	/// Finds the job to act on. A non-empty `trabajo` id is trimmed and looked up directly.
	/// Otherwise the `demo` alias is resolved and the first job Listar returns for it is used. It
	/// returns null with a user-facing message in error when either path finds nothing.
	/// </summary>
	private PlaygroundTrabajoLargoDTO Trabajo(JsonElement arguments, out string error)
		{
		error = null;
		string id = ToolArguments.GetString(arguments, "trabajo");
		PlaygroundTrabajoLargoDTO result;
		if (id != null && id.Length > 0)
		{
			PlaygroundTrabajoLargoDTO encontrado = this.motor.Obtener(id.Trim());
			if (encontrado == null)
			{
				// The message quotes the id as received, before trimming.
				error = "No hay un trabajo «" + id + "».";
			}
			result = encontrado;
		}
		else
		{
			string @alias = PlaygroundToolBase.AliasDe(this.playground, arguments, "demo", out ToolResult errorAlias);
			if (errorAlias != null)
			{
				// The alias error result is replaced by one message asking for either the job or
				// the source base, since both were missing or invalid.
				error = "Decime el trabajo o la base de origen del corte.";
				result = null;
			}
			else
			{
				// The job used is whichever one comes first in the motor's list for this alias.
				PlaygroundTrabajoLargoDTO ultimo = this.motor.Listar(@alias).FirstOrDefault<PlaygroundTrabajoLargoDTO>();
				if (ultimo == null)
				{
					error = "La base «" + @alias + "» no tiene cortes.";
				}
				result = ultimo;
			}
		}
		return result;
		}

	/// <summary>
	/// Builds the structured facts for a start or resume result. "corte" always holds the job id,
	/// and "trabajo" is added only when EnCola is non-empty.
	/// </summary>
	private static Dictionary<string, object> Hechos(PlaygroundTrabajoLargoDTO t)
		{
		Dictionary<string, object> hechos = new Dictionary<string, object>
		{
			["corte"] = t.Id
		};
		string enCola = t.EnCola;
		if (enCola != null && enCola.Length > 0)
		{
			hechos["trabajo"] = enCola;
		}
		return hechos;
		}

	/// <summary>
	/// Renders a new base's alias for the status text. A null alias gives "". When the demo is gone
	/// or now belongs to another job, the alias is shown as no longer in the Playground; otherwise
	/// the text is its name followed by the alias.
	/// </summary>
	private string NombreDe(string alias, string trabajo)
		{
		string result;
		if (alias == null)
		{
			result = "";
		}
		else
		{
			PlaygroundDemoDTO demo = this.playground.Obtener(alias).Demo;
			if (demo == null || !(demo.Trabajo == trabajo))
			{
				result = "`" + alias + "` (ya no está en el Playground: se borró o venció)";
			}
			else
			{
				result = string.Format("«{0}» (`{1}`)", demo.Nombre, alias);
			}
		}
		return result;
		}

	/// <summary>
	/// Turns a diagnosis into lines for the model. A FechaCorte left at default(DateTime) is worded
	/// as the survey without a date, judged ready when Problemas is empty. Otherwise the header
	/// says whether that date can be cut and whether the source base becomes the production base.
	/// </summary>
	private static string TextoDiagnostico(PlaygroundCorteDiagnosticoDTO d)
		{
		StringBuilder stringBuilder = new StringBuilder();
		if (d.FechaCorte == default(DateTime))
		{
			stringBuilder.AppendLine($"Base «{d.Origen}» (pesa {d.TamanoMb:N0} MB): {((d.Problemas.Count == 0) ? "lista para elegir la fecha de corte" : "así no se puede cortar")}.");
		}
		else
		{
			stringBuilder.AppendLine("Corte de «" + d.Origen + "» al " + $"{d.FechaCorte:dd/MM/yyyy}: {((d.Puede) ? "se puede" : "NO se puede")}. La base de origen pesa {d.TamanoMb:N0} MB " + (d.OrigenEsProduccion ? "y pasa a ser la producción (se subió para cortar: al cortarla deja de estar)." : "y no se toca."));
		}
		if (d.AsientosDesde.HasValue && d.AsientosHasta.HasValue)
		{
			DateTime desde = d.AsientosDesde.Value;
			DateTime hasta = d.AsientosHasta.Value;
			stringBuilder.AppendLine($"Asientos del {desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy}.");
		}
		if (d.Sugeridas.Count > 0)
		{
			stringBuilder.AppendLine("Fechas de corte que convienen (asientos a la histórica / quedan en la producción):");
			foreach (PlaygroundFechaCorteSugeridaDTO sugerida in d.Sugeridas)
			{
				// The share sent to the historical base uses integer division, so it rounds down.
				// For example, 750 historical and 250 production entries give 75000 / 1000 = 75 %.
				// Math.Max keeps the divisor at least 1, so when both counts are zero the share is
				// 0 % rather than a division error.
				stringBuilder.AppendLine($"- {sugerida.Fecha:dd/MM/yyyy}: {sugerida.Historica:N0} / {sugerida.Produccion:N0} ({sugerida.Historica * 100L / Math.Max(1L, sugerida.Historica + sugerida.Produccion)} % a la histórica).");
			}
		}
		foreach (PlaygroundConteoCorteDTO conteo in d.Conteos)
		{
			stringBuilder.AppendLine($"- {conteo.Tabla}: {conteo.HastaCorte:N0} van a la histórica, {conteo.Despues:N0} quedan en producción.");
		}
		foreach (string problema in d.Problemas)
		{
			// Problems are marked FRENA (blocking) and listed before the plain notices.
			stringBuilder.AppendLine("- FRENA: " + problema);
		}
		foreach (string aviso in d.Avisos)
		{
			stringBuilder.AppendLine("- Aviso: " + aviso);
		}
		// Trimming drops the newline that AppendLine leaves after the last line.
		return stringBuilder.ToString().Trim();
		}

	/// <summary>
	/// Builds the status text: a header with the state and any error, one line per step, the result
	/// summary, the balance checks, the tables with no rule, up to 8 notices and the given log
	/// lines. The nombre callback renders new base aliases (NombreDe in ExecuteAsync).
	/// </summary>
	private static string TextoTrabajo(PlaygroundTrabajoLargoDTO t, List<string> bitacora, Func<string, string> nombre)
		{
		StringBuilder stringBuilder = new StringBuilder($"{t.Titulo} (trabajo `{t.Id}`): {t.Estado}{(t.Error != null ? " — " + t.Error : "")}.\n");
		foreach (PlaygroundPasoDTO paso in t.Pasos)
		{
			// A duration appears only when a step has both a start and an end, rounded to whole
			// seconds; 90.6 s prints as "91 s".
			string duracion = ((!paso.Inicio.HasValue || !paso.Fin.HasValue) ? "" : $" ({(paso.Fin.Value - paso.Inicio.Value).TotalSeconds:0} s)");
			stringBuilder.AppendLine($"- [{paso.Estado}] {paso.Titulo}{duracion}{((paso.Detalle != null) ? (": " + paso.Detalle) : "")}");
		}
		PlaygroundCorteResultadoDTO resultado = t.Resultado;
		if (resultado != null)
		{
			// The two new bases are reported only when both aliases exist and the state is
			// "terminado". A production alias alone is reported as still being built.
			if (resultado.AliasHistorica != null && resultado.AliasProduccion != null && t.Estado == "terminado")
			{
				stringBuilder.AppendLine("Quedaron dos bases nuevas en Bases de clientes: la histórica " + nombre(resultado.AliasHistorica) + $", {resultado.TamanoHistoricaMb:N0} MB, y la " + "producción " + nombre(resultado.AliasProduccion) + $", {resultado.TamanoProduccionMb:N0} MB. " + (resultado.OrigenEsProduccion ? $"La base subida para cortar ({resultado.TamanoOrigenMb:N0} MB) pasó a ser la producción; el backup subido no se tocó." : "La base de origen `" + t.Origen + $"` ({resultado.TamanoOrigenMb:N0} MB) no se tocó."));
			}
			else if (resultado.AliasProduccion != null)
			{
				stringBuilder.AppendLine("La producción se está armando en " + nombre(resultado.AliasProduccion) + (resultado.OrigenEsProduccion ? " (es la base subida para cortar)." : "; la base de origen `" + t.Origen + "` no se toca."));
			}
			// The entry counts and date ranges are printed only when the two bases together hold
			// at least one entry.
			if (resultado.HistoricaAsientos + resultado.ProduccionAsientos > 0)
			{
				stringBuilder.AppendLine($"Las dos abren por la API: la histórica tiene {resultado.HistoricaAsientos:N0} asientos (del {resultado.HistoricaDesde:dd/MM/yyyy} al {resultado.HistoricaHasta:dd/MM/yyyy}) y la producción {resultado.ProduccionAsientos:N0} (del {resultado.ProduccionDesde:dd/MM/yyyy} al {resultado.ProduccionHasta:dd/MM/yyyy}, con los de saldo inicial).");
			}
			// The opening balances line is skipped when there are no account, bank or stock
			// balance records.
			if (resultado.SaldosCuentas + resultado.SaldosBancos + resultado.AjustesDeStock > 0)
			{
				stringBuilder.AppendLine($"Saldos iniciales en la producción: {resultado.SaldosCuentas:N0} comprobantes de saldo de cuenta corriente, {resultado.SaldosBancos:N0} movimientos de saldo de banco y {resultado.AjustesDeStock:N0} ajustes de stock (uno por depósito, {resultado.RenglonesDeStock:N0} renglones).");
			}
			foreach (PlaygroundCuadreDTO cuadre in resultado.Cuadre)
			{
				stringBuilder.AppendLine($"- Cuadre {(cuadre.Ok ? "OK" : "NO DA")}: {cuadre.Que}: origen {cuadre.Origen}; quedó {cuadre.Resultado}.");
				// At most five differences are listed under each balance check.
				foreach (string diferencia in cuadre.Diferencias.Take(5))
				{
					stringBuilder.AppendLine($"    · {diferencia}");
				}
			}
			if (resultado.TablasSinRegla.Count > 0)
			{
				// These tables were copied whole to both bases. The text tells the model that
				// movement tables can be cut by repeating the cut with `reglas_extra`.
				stringBuilder.AppendLine("Tablas con fecha que la regla general no corta y pasaron enteras a las dos bases. Si son movimientos, se cortan repitiendo el corte con `reglas_extra`; si son configuración (conceptos, tablas chicas), está bien así:\n" + string.Join("\n", resultado.TablasSinRegla.Select((string x) => "  " + x)));
			}
			foreach (string aviso in resultado.Avisos.Take(8))
			{
				stringBuilder.AppendLine($"- {aviso}");
			}
		}
		if (bitacora.Count > 0)
		{
			stringBuilder.AppendLine("Últimas líneas de la bitácora:\n" + string.Join("\n", bitacora.Select((string l) => "  " + l)));
		}
		return stringBuilder.ToString().Trim();
		}

	/// <summary>
	/// Parses the cut date with the invariant culture and accepts only these three formats, for
	/// example "31/12/2024", "1/2/2025" or "2024-12-31". Null or any other shape returns false.
	/// This parse does not check that the date is a month end.
	/// </summary>
	private static bool Fecha(string texto, out DateTime fecha)
		{
		return DateTime.TryParseExact((texto ?? "").Trim(), new string[3]
		{
			"dd/MM/yyyy",
			"d/M/yyyy",
			"yyyy-MM-dd"
		}, CultureInfo.InvariantCulture, DateTimeStyles.None, out fecha);
		}

	/// <summary>
	/// Reads `reglas_extra` as table → date column. Keys compare case-insensitively, so a later
	/// table name that differs only in case replaces an earlier one. Non-string or empty column
	/// values are dropped, and a missing or non-object argument gives an empty dictionary.
	/// </summary>
	private static Dictionary<string, string> Reglas(JsonElement arguments)
		{
		Dictionary<string, string> reglas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		if (arguments.ValueKind == JsonValueKind.Object && arguments.TryGetProperty("reglas_extra", out JsonElement extra) && extra.ValueKind == JsonValueKind.Object)
		{
			foreach (JsonProperty propiedad in extra.EnumerateObject())
			{
				string tabla = propiedad.Name;
				if (propiedad.Value.ValueKind == JsonValueKind.String)
				{
					string columna = propiedad.Value.GetString();
					if (columna != null && columna.Length > 0)
					{
						reglas[tabla] = columna;
					}
				}
			}
		}
		return reglas;
		}

	/// <summary>
	/// Reads the numeric user id from the request's "UserId" claim. It returns 0 when there is no
	/// HttpContext, the claim is absent, or its value is not an integer.
	/// </summary>
	private int NumeroUsuario()
		{
		var httpContext = this.http.HttpContext;
		string valor;
		if (httpContext == null)
		{
			valor = null;
		}
		else
		{
			System.Security.Claims.Claim claim = httpContext.User.Claims.FirstOrDefault((System.Security.Claims.Claim c) => c.Type == "UserId");
			valor = ((claim != null) ? claim.Value : null);
		}
		if (int.TryParse(valor, out int result))
		{
			return result;
		}
		return 0;
		}
	}
