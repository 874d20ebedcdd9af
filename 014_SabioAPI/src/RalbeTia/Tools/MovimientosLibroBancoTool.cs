/*
 * Answers an agent's questions about the company's bank book by calling the bank-book service in
 * process, either for one account or, one account at a time, for all of them. ExecuteAsync first
 * loads the account list from the database. It then reads and checks the arguments and picks one
 * of three paths. With no account and no filters it lists the accounts. With an account it makes
 * one service query and renders it. With filters but no account it runs BuscarEnTodasAsync.
 * Matching on amounts and text always runs in memory through Coincide after the service returns
 * the period's rows, while the account, dates, reconciliation state and entry number go to the
 * service as filters.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using SabioDbContext;
using QuataTia.DTOs;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Tesoreria;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Consulta el libro banco de una cuenta bancaria: los movimientos que el ERP tiene
/// registrados, conciliados o no. Llama <b>en proceso</b> al servicio del libro banco.
/// </summary>
public sealed class MovimientosLibroBancoTool : IAgentTool
{
	public const string ToolName = "movimientos_libro_banco";

	/// <summary>
	/// Defaults and caps checked by ExecuteAsync: limite is clamped to 1..100 (40 when absent), and
	/// an absent fecha_desde falls back to 90 days before today.
	/// </summary>
	private const int FilasPorDefecto = 40;
	private const int FilasMaximas = 100;
	private const int DiasPorDefecto = 90;
	private const int DiasMaximos = 1100;
	private const int DiasMaximosEnTodas = 400;    // una consulta por cuenta: acotar el costo

	/// <summary>
	/// Tolerancia con la que un importe coincide con el de un movimiento.
	/// </summary>
	private static readonly decimal ToleranciaImporte = 0.005m;

	/// <summary>
	/// Used only by Moneda, so amounts print with Argentine grouping, for example 1181.53 prints as
	/// "1.181,53".
	/// </summary>
	private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("es-AR");

	private readonly ILibroBancoService _libroBanco;
	private readonly ISabioDbContextFactory _dbFactory;

	public MovimientosLibroBancoTool(ILibroBancoService libroBanco, ISabioDbContextFactory dbFactory)
	{
		_libroBanco = libroBanco;
		_dbFactory = dbFactory;
	}

	/// <summary>
	/// The schema and description the agent sees. The numbers inside the description come from the
	/// constants above, so changing a cap also changes the text. Limits caps the result at 12,000
	/// characters and 60 seconds, and the call needs the "agent.conciliacion.bancaria" capability
	/// plus a company scope.
	/// </summary>
	public ToolDescriptor Descriptor { get; } = new()
	{
		Name = ToolName,
		Description =
			$"Consulta el libro banco de una cuenta bancaria de la empresa: los movimientos que el ERP\r\n" +
			$"tiene registrados (conciliados o no), con débito, crédito, referencia, asiento y saldos.\r\n" +
			$"Es la misma información que la pantalla Libro Banco.\r\n" +
			$"\r\n" +
			$"Con `cuenta` devuelve los movimientos del período de esa cuenta. Sin `cuenta` y sin\r\n" +
			$"filtros devuelve la lista de cuentas bancarias (número, banco, moneda). Sin `cuenta`, con\r\n" +
			$"`importes` (o `texto`, `nro_asiento`) y con `fecha_desde` y `fecha_hasta` (las del\r\n" +
			$"extracto, hasta {DiasMaximosEnTodas} días), busca en TODAS las cuentas en una sola llamada y\r\n" +
			$"dice en qué cuenta apareció cada importe: no repitas la búsqueda cuenta por cuenta.\r\n" +
			$"\r\n" +
			$"Sirve para responder lo que el usuario quiera saber del banco: qué movimientos tiene, cuál\r\n" +
			$"es el saldo, qué quedó sin conciliar, si un importe o un cheque está cargado, o qué le\r\n" +
			$"falta. Para buscar algo puntual usá `importes` (uno o varios importes exactos), `texto`\r\n" +
			$"(parte del concepto, la referencia o la observación) o `nro_asiento`. Para saber si algo\r\n" +
			$"está cargado FUERA del período del extracto, ampliá `fecha_desde` y `fecha_hasta`: no\r\n" +
			$"hace falta ninguna otra herramienta ni SQL. Para saber si está cargado en OTRA cuenta,\r\n" +
			$"llamala sin `cuenta` con los mismos importes y fechas: mira todas de una vez.\r\n" +
			$"\r\n" +
			$"No concilia ningún extracto: si el usuario adjuntó un extracto bancario, el pedido es de\r\n" +
			$"`llamar_specialist` con el especialista de conciliación bancaria, que hace el cruce con\r\n" +
			$"su propia herramienta y después usa ésta para explicar lo que quedó sin pareja. No\r\n" +
			$"uses `sql_readonly` para esto ni busques procedimientos almacenados del libro banco: la API\r\n" +
			$"ya no los usa y esta herramienta es la fuente.",
		ParametersSchema = new JsonObject
		{
			["type"] = "object",
			["properties"] = new JsonObject
			{
				["cuenta"] = new JsonObject
				{
					["type"] = "integer",
					["description"] = "Número interno de la cuenta bancaria en el ERP (el # de la lista de cuentas). Si pasás el número de cuenta que figura en el banco (por ejemplo el del extracto), también lo reconoce. Vacío con `importes`, `texto` o `nro_asiento` = busca en todas las cuentas a la vez; vacío sin filtros = lista las cuentas bancarias."
				},
				["fecha_desde"] = new JsonObject
				{
					["type"] = "string",
					["description"] = $"Desde, inclusive, yyyy-MM-dd. Vacío = {DiasPorDefecto} días atrás."
				},
				["fecha_hasta"] = new JsonObject
				{
					["type"] = "string",
					["description"] = "Hasta, inclusive, yyyy-MM-dd. Vacío = hoy."
				},
				["estado"] = new JsonObject
				{
					["type"] = "string",
					["enum"] = new JsonArray { "todos", "sin_conciliar", "conciliados" },
					["description"] = "Qué movimientos traer. Vacío = todos."
				},
				["fecha_por"] = new JsonObject
				{
					["type"] = "string",
					["enum"] = new JsonArray { "movimiento", "vencimiento", "conciliacion" },
					["description"] = "Sobre qué fecha se aplica el período. Vacío = la del movimiento."
				},
				["importes"] = new JsonObject
				{
					["type"] = "array",
					["items"] = new JsonObject { ["type"] = "number" },
					["description"] = "Solo movimientos cuyo importe sea uno de estos (valor absoluto, por ejemplo 1181.53). Verifica varios importes en una sola llamada."
				},
				["texto"] = new JsonObject
				{
					["type"] = "string",
					["description"] = "Solo movimientos cuyo concepto, referencia, observación o comprobante contenga este texto."
				},
				["nro_asiento"] = new JsonObject
				{
					["type"] = "integer",
					["description"] = "Solo el asiento contable con este número."
				},
				["limite"] = new JsonObject
				{
					["type"] = "integer",
					["description"] = $"Cuántos movimientos mostrar, de 1 a {FilasMaximas}. Vacío = {FilasPorDefecto}."
				}
			}
		},
		Category = ToolCategory.Reads,
		RequiredCapability = "agent.conciliacion.bancaria",
		RequiereAlcanceEmpresa = true,
		Limits = new ToolLimits(MaxResultChars: 12_000, TimeoutSeconds: 60)
	};

	/// <summary>
	/// Builds the progress label shown while the tool runs. It follows the same three paths
	/// ExecuteAsync takes, but it only checks that importes is a non-empty array and does not
	/// validate its items.
	/// </summary>
	public string DescribeCall(JsonElement arguments)
	{
		// Any positive cuenta means a single-account query, whether or not it resolves later.
		var cuenta = ToolArguments.GetInt(arguments, "cuenta");
		if (cuenta.HasValue && cuenta.Value > 0)
		{
			return $"Consultando el libro banco de la cuenta {cuenta.Value}";
		}

		var hayFiltros = arguments.ValueKind == JsonValueKind.Object
			&& ((arguments.TryGetProperty("importes", out var imp) && imp.ValueKind == JsonValueKind.Array
				 && imp.GetArrayLength() > 0)
				|| !string.IsNullOrWhiteSpace(ToolArguments.GetString(arguments, "texto"))
				|| ToolArguments.GetInt(arguments, "nro_asiento") is { } a && a > 0);
		return hayFiltros ? "Buscando en el libro banco de todas las cuentas"
						  : "Listando las cuentas bancarias";
	}

	/// <summary>
	/// The steps run in a fixed order. The account list is loaded, then importes is validated, then
	/// the listing shortcut is checked. After that come account resolution, estado, fecha_por, the
	/// date checks and the clamp on limite. An error at any step returns ToolResult.Error before
	/// the service is called.
	/// </summary>
	public async Task<ToolResult> ExecuteAsync(
		JsonElement arguments,
		ToolExecutionContext context,
		CancellationToken cancellationToken)
	{
		var alias = context.Principal.AliasDatos;

		var cuenta = ToolArguments.GetInt(arguments, "cuenta");

		// Loaded on every call, even before any argument is checked, because listing, resolving
		// and the all-accounts search all need it.
		var cuentas = await CargarCuentasAsync(_dbFactory, alias, cancellationToken).ConfigureAwait(false);

		// A bad importes item rejects the whole call; a missing or non-array importes just yields
		// an empty list.
		if (!LeerImportes(arguments, out var importes, out var errorImportes))
		{
			return ToolResult.Error(errorImportes);
		}

		var texto = ToolArguments.GetString(arguments, "texto")?.Trim();
		var nroAsiento = ToolArguments.GetInt(arguments, "nro_asiento") ?? 0;
		// nro_asiento counts as a filter only when positive, so 0 or a negative value behaves as
		// absent.
		var sinFiltros = importes.Count == 0 && string.IsNullOrWhiteSpace(texto) && nroAsiento <= 0;
		// A null, zero or negative cuenta means search every account.
		var buscarEnTodas = cuenta is null or <= 0;

		if (buscarEnTodas && sinFiltros)
		{
			return ListarCuentas(cuentas);
		}

		CuentaBancaria? elegida = null;
		if (!buscarEnTodas)
		{
			// The caller guarantees cuenta is positive here. On failure the error text already
			// lists the candidate accounts.
			elegida = ResolverCuenta(cuentas, cuenta!.Value, out var error);
			if (elegida is null)
			{
				return ToolResult.Error(error!);
			}
		}

		// `estado` filtra sobre el movimiento que se consulta; sin `cuenta`, sobre todas.
		var estadoTexto = ToolArguments.GetString(arguments, "estado")?.Trim().ToLowerInvariant();
		var conciliado = estadoTexto switch
		{
			null or "" or "todos" => -2,
			"sin_conciliar" => 0,
			"conciliados" => 1,
			_ => int.MinValue
		};
		if (conciliado == int.MinValue)
		{
			return ToolResult.Error("`estado` acepta: todos | sin_conciliar | conciliados.");
		}

		var porTexto = ToolArguments.GetString(arguments, "fecha_por")?.Trim().ToLowerInvariant();
		// fecha_por maps the same way: movimiento is 0, vencimiento is 1 and conciliacion is 2.
		// Render and BuscarEnTodasAsync turn these numbers back into words.
		var tipoFecha = porTexto switch
		{
			null or "" or "movimiento" => 0,
			"vencimiento" => 1,
			"conciliacion" => 2,
			_ => int.MinValue
		};
		if (tipoFecha == int.MinValue)
		{
			return ToolResult.Error("`fecha_por` acepta: movimiento | vencimiento | conciliacion.");
		}

		// When searching every account, the 90-day and today defaults are not accepted; both dates
		// must be given explicitly.
		if (buscarEnTodas
			&& (string.IsNullOrWhiteSpace(ToolArguments.GetString(arguments, "fecha_desde"))
				|| string.IsNullOrWhiteSpace(ToolArguments.GetString(arguments, "fecha_hasta"))))
		{
			return ToolResult.Error(
				"Para buscar en todas las cuentas pasá `fecha_desde` y `fecha_hasta` (las del extracto, o el período " +
				$"en que puede estar, hasta {DiasMaximosEnTodas} días). Si ya sabés la cuenta, pasá `cuenta`.");
		}

		// The second call runs only if the first succeeds, and both share errorFecha, so only the
		// first bad date is reported.
		if (!LeerFecha(arguments, "fecha_desde", DateTime.Today.AddDays(-DiasPorDefecto), out var desde, out var errorFecha)
			|| !LeerFecha(arguments, "fecha_hasta", DateTime.Today, out var hasta, out errorFecha))
		{
			return ToolResult.Error(errorFecha);
		}

		if (hasta < desde)
		{
			return ToolResult.Error("`fecha_hasta` es anterior a `fecha_desde`.");
		}

		// The difference is in whole days between two inclusive dates. For example, 2023-01-01 to
		// 2026-01-05 is 1100 days and passes, while one more day fails.
		if ((hasta - desde).TotalDays > DiasMaximos)
		{
			return ToolResult.Error($"El período es demasiado largo: el máximo son {DiasMaximos} días (unos 3 años). Partilo en tramos.");
		}

		if (buscarEnTodas && (hasta - desde).TotalDays > DiasMaximosEnTodas)
		{
			return ToolResult.Error($"En todas las cuentas el período va hasta {DiasMaximosEnTodas} días. Acotalo al del extracto o pasá `cuenta`.");
		}

		// A limite of 0 or below becomes 1, and 500 becomes 100.
		var limite = Math.Clamp(ToolArguments.GetInt(arguments, "limite") ?? FilasPorDefecto, 1, FilasMaximas);

		if (buscarEnTodas)
		{
			return await BuscarEnTodasAsync(alias, cuentas, importes, texto, nroAsiento, desde, hasta,
				tipoFecha, conciliado, limite, cancellationToken).ConfigureAwait(false);
		}

		// NroAsiento goes to the service even when it is 0; the amount and text filters are not
		// sent and are applied afterwards by Coincide.
		var filtros = new LibroBancoFiltrosDTO
		{
			CuentaBancaria = elegida!.Numero,
			TipoFecha = tipoFecha,
			Desde = desde,
			Hasta = hasta,
			Conciliado = conciliado,
			NroAsiento = nroAsiento
		};

		LibroBancoResponseDTO respuesta = await _libroBanco.ConsultarEnEmpresaAsync(alias, filtros).ConfigureAwait(false);
		// If the service reports failure, its error detail is passed on when non-empty; otherwise
		// a generic message is returned.
		if (!((ResponseModelDTO)respuesta).Success)
		{
			var detalle = ((ResponseModelDTO)respuesta).Error?.Detail;
			return ToolResult.Error(detalle is { Length: > 0 } ? detalle : "No se pudo consultar el libro banco.");
		}

		// The whole period comes back from the service. Coincide keeps every row when neither
		// importes nor texto is set.
		var coinciden = respuesta.Filas
			.Where(f => Coincide(f, importes, texto))
			.ToList();

		// filtrado ignores nro_asiento, because that filter was already applied by the service and
		// the row counts already reflect it.
		var filtrado = importes.Count > 0 || !string.IsNullOrWhiteSpace(texto);
		return ToolResult.Ok(
			Render(elegida, respuesta, coinciden, filtrado, desde, hasta, tipoFecha, conciliado, limite),
			new Dictionary<string, object?>
			{
				["cuenta"] = elegida.Numero,
				["movimientos_en_el_periodo"] = respuesta.Filas.Count,
				["coinciden"] = coinciden.Count,
				["saldo_final"] = respuesta.SaldoFinal
			});
	}

	/// <summary>
	/// Busca los movimientos que coinciden en TODAS las cuentas con una sola consulta por
	/// cuenta al servicio del libro banco. El agente no tiene que repetir la búsqueda cuenta por
	/// cuenta: informa en cuál apareció cada importe y en cuántas no aparece.
	/// </summary>
	private async Task<ToolResult> BuscarEnTodasAsync(
		string alias,
		List<CuentaBancaria> cuentas,
		List<decimal> importes,
		string? texto,
		int nroAsiento,
		DateTime desde,
		DateTime hasta,
		int tipoFecha,
		int conciliado,
		int limite,
		CancellationToken cancellationToken)
	{
		// An empty account list returns success with a plain message instead of an error.
		if (cuentas.Count == 0)
		{
			return ToolResult.Ok("La empresa no tiene cuentas bancarias cargadas.");
		}

		// Secuencial: una consulta por cuenta, una tras otra.
		var conAciertos = new List<(CuentaBancaria Cuenta, List<LibroBancoFilaDTO> Coinciden)>();
		// Accounts whose query failed are kept apart, so the "consulted" counts below subtract
		// them.
		var fallidas = new List<CuentaBancaria>();
		foreach (var cuenta in cuentas)
		{
			// Checked between account queries, since the service call itself is not given the
			// token.
			cancellationToken.ThrowIfCancellationRequested();

			var filtros = new LibroBancoFiltrosDTO
			{
				CuentaBancaria = cuenta.Numero,
				TipoFecha = tipoFecha,
				Desde = desde,
				Hasta = hasta,
				Conciliado = conciliado,
				NroAsiento = nroAsiento
			};

			LibroBancoResponseDTO respuesta = await _libroBanco.ConsultarEnEmpresaAsync(alias, filtros).ConfigureAwait(false);

			if (!((ResponseModelDTO)respuesta).Success)
			{
				// Una cuenta que no se puede consultar no debe tumbar la búsqueda del resto;
				// se informa y se sigue.
				fallidas.Add(cuenta);
				continue;
			}

			var coinciden = respuesta.Filas.Where(f => Coincide(f, importes, texto)).ToList();
			if (coinciden.Count > 0)
			{
				conAciertos.Add((cuenta, coinciden));
			}
		}

		var sb = new StringBuilder();
		// The header always shows the total number of accounts, including those that failed.
		sb.Append("## Libro banco — búsqueda en todas las cuentas (").Append(cuentas.Count).Append(")\n");
		sb.Append("Período ").Append(desde.ToString("dd/MM/yyyy"))
			.Append(" al ").Append(hasta.ToString("dd/MM/yyyy"))
			.Append(" por fecha de ")
			.Append(tipoFecha switch { 1 => "vencimiento", 2 => "conciliación", _ => "movimiento" })
			.Append(". Estado: ")
			.Append(conciliado switch { 0 => "sin conciliar", 1 => "conciliados", _ => "todos" })
			.Append(".\n");

		var totalCoinciden = conAciertos.Sum(a => a.Coinciden.Count);
		if (totalCoinciden == 0)
		{
			// The count here excludes failed accounts; those are reported separately at the end.
			sb.Append("\nNinguno coincide en ninguna de las ")
				.Append(cuentas.Count - fallidas.Count)
				.Append(" cuentas consultadas: en este período y con este estado ese dato no está en el libro banco.\n");
		}
		else
		{
			// mostrados counts rows across all accounts, so limite caps the whole answer, not each
			// account.
			var mostrados = 0;
			foreach (var (cuenta, coinciden) in conAciertos)
			{
				// Every account with matches gets a heading and its full match count, even after
				// limite is used up and none of its rows are printed.
				sb.Append("\n### ").Append(cuenta.Descripcion).Append(" (cuenta #").Append(cuenta.Numero).Append(')');
				if (cuenta.Deshabilitada)
				{
					sb.Append(" · deshabilitada");
				}

				sb.Append(" — ").Append(coinciden.Count)
					.Append(coinciden.Count == 1 ? " movimiento\n" : " movimientos\n");

				// Takes what is left of limite. For example, with limite 40, 30 rows in the first
				// account and 25 in the second, 10 of the second are shown and 15 are reported as
				// hidden.
				foreach (var fila in coinciden.Take(Math.Max(0, limite - mostrados)))
				{
					RenderFila(sb, fila);
					mostrados++;
				}
			}

			if (totalCoinciden > mostrados)
			{
				sb.Append("\nHay ").Append(totalCoinciden - mostrados)
					.Append(" movimientos más sin mostrar. Afiná con `importes`, `texto`, `estado`, un período menor o pasá `cuenta`.\n");
			}

			// Para cada importe buscado: en qué cuentas apareció, o que no figura en ninguna.
			if (importes.Count > 1)
			{
				sb.Append("\nPor importe:\n");
				foreach (var importe in importes)
				{
					// Uses the same tolerance as Coincide, counted per account, so an amount found
					// twice in one account shows as "(2 veces)".
					var donde = conAciertos
						.Select(a => new
						{
							a.Cuenta,
							Cantidad = a.Coinciden.Count(f => Math.Abs(Math.Abs(f.Monto) - importe) <= ToleranciaImporte)
						})
						.Where(x => x.Cantidad > 0)
						.Select(x => $"#{x.Cuenta.Numero} {x.Cuenta.Descripcion}" + (x.Cantidad > 1 ? $" ({x.Cantidad} veces)" : "")).ToList();

					sb.Append("- ").Append(Moneda(importe)).Append(": ")
						.Append(donde.Count == 0
							? "no aparece en ninguna cuenta"
							: string.Join("; ", donde))
						.Append('\n');
				}
			}

			// The accounts that were queried successfully but had no match.
			var sinAciertos = cuentas.Count - fallidas.Count - conAciertos.Count;
			if (sinAciertos > 0)
			{
				sb.Append("\nEn las otras ").Append(sinAciertos).Append(" cuentas no aparece.\n");
			}
		}

		if (fallidas.Count > 0)
		{
			sb.Append("No se pudo consultar: ")
				.Append(string.Join(", ", fallidas.Select(c => $"#{c.Numero} {c.Descripcion}")))
				.Append(".\n");
		}

		// Metadata for the caller: accounts consulted excludes failures, and coinciden is the
		// total before limite is applied.
		return ToolResult.Ok(sb.ToString(), new Dictionary<string, object?>
		{
			["cuentas_consultadas"] = cuentas.Count - fallidas.Count,
			["cuentas_con_aciertos"] = conAciertos.Count,
			["coinciden"] = totalCoinciden
		});
	}

	/// <summary>
	/// Datos de cada cuenta bancaria, para reconocerla por su número y para nombrarla en la
	/// respuesta. Consulta directa sobre CUEBANCOS + BANCOS, sin reglas de negocio, de solo
	/// lectura.
	/// </summary>
	internal static async Task<List<CuentaBancaria>> CargarCuentasAsync(
		ISabioDbContextFactory dbFactory,
		string alias,
		CancellationToken cancellationToken)
	{
		// The context is created for the company alias and disposed when the list has been read.
		using (var db = dbFactory.CreateDbContext(alias))
		{
			// An inner join on CUEBANCOS.Banco = BANCOS.Numero, so an account with no matching
			// bank row is left out. Sorting by bank name and then account number sets the order
			// used by the listing and by the all-accounts search.
			var registros = await db.Cuebancos.AsNoTracking()
				.Join(db.Bancos.AsNoTracking(),
					c => c.Banco,
					b => b.Numero,
					(c, b) => new { b.Nombre, c.Ctaban, c.Moneda, c.Deshab, c.Banco, c.Numero })
				.OrderBy(x => x.Nombre).ThenBy(x => x.Ctaban)
				.Select(x => new CuentaBancaria(x.Numero, x.Nombre, x.Ctaban, x.Moneda, x.Deshab == true, x.Banco))
				.ToListAsync(cancellationToken).ConfigureAwait(false);
			return registros;
		}
	}

	/// <summary>
	/// La cuenta del pedido puede llegar como el número interno del ERP (el <c>CUEBANCOS.Numero</c>,
	/// que la lista devuelve en <c>#</c>) o como el número de cuenta que figura en el extracto
	/// bancario (el <c>CTABAN</c> sin guión). El agente lo recibe del usuario, así que acepta los
	/// dos: prueba primero como número interno y, si no calza, busca la cuenta cuyo <c>CTABAN</c>
	/// contiene esos dígitos.
	/// </summary>
	internal static CuentaBancaria? ResolverCuenta(List<CuentaBancaria> cuentas, int pedida, out string? error)
	{
		error = string.Empty;

		// Numero is a short, so a value above 32767 cannot be an internal number and goes straight
		// to the bank-number search.
		if (pedida <= short.MaxValue)
		{
			var porInterno = cuentas.FirstOrDefault(c => c.Numero == pedida);
			if (porInterno is not null)
			{
				return porInterno;
			}
		}

		// El número que figura en el banco, normalizado a dígitos y sin ceros a la izquierda.
		var digitos = pedida.ToString(System.Globalization.CultureInfo.InvariantCulture);
		// Matches by substring. For example, 12345 finds a CTABAN of "0012-3456-7", which becomes
		// "001234567" and then "1234567". Exactly one match is required.
		var porNumeroDeCuenta = cuentas
			.Where(c => SoloDigitos(c.Ctaban)
				.TrimStart('0')
				.Contains(digitos, StringComparison.Ordinal))
			.ToList();

		if (porNumeroDeCuenta.Count == 1)
		{
			return porNumeroDeCuenta[0];
		}

		// More than one match lists only those accounts, while no match lists every account so the
		// agent can choose one. Either way the method returns null and the error is set.
		error = porNumeroDeCuenta.Count > 1
			? $"El número {pedida} coincide con más de una cuenta bancaria. Elegí una por su número interno:\n" +
			  TextoCuentas(porNumeroDeCuenta)
			: $"No hay una cuenta bancaria con el número {pedida}. `cuenta` es el número interno del ERP (el # de la lista), " +
			  $"no el del banco. Estas son las cuentas de la empresa:\n" +
			  TextoCuentas(cuentas);
		return null;
	}

	private static string SoloDigitos(string? texto)
	{
		// Keeps only ASCII 0-9, so separators, spaces and letters are dropped; null gives an empty
		// string.
		return new string((texto ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
	}

	private static string TextoCuentas(IEnumerable<CuentaBancaria> cuentas)
	{
		var sb = new StringBuilder();
		foreach (var c in cuentas)
		{
			// Line format shared by the listing and the resolution errors. A Moneda of 1 prints as
			// "pesos" and any other code prints as its number.
			sb.Append("- #").Append(c.Numero).Append(" · ")
				.Append(c.Banco.Trim()).Append(" · ").Append(c.Ctaban.Trim())
				.Append(" · ").Append(c.Moneda == 1 ? "pesos" : $"moneda {c.Moneda}");
			if (c.Deshabilitada)
			{
				sb.Append(" · deshabilitada");
			}

			sb.Append('\n');
		}

		return sb.ToString();
	}

	private static ToolResult ListarCuentas(List<CuentaBancaria> cuentas)
	{
		if (cuentas.Count == 0)
		{
			return ToolResult.Ok("La empresa no tiene cuentas bancarias cargadas.");
		}

		return ToolResult.Ok(
			"Cuentas bancarias de la empresa (pasá el número en `cuenta`):\n" + TextoCuentas(cuentas),
			new Dictionary<string, object?> { ["cuentas"] = cuentas.Count });
	}

	/// <summary>
	/// The amount and text filters must both pass. Amounts compare in absolute value within 0.005,
	/// so a row of -1181.534 matches 1181.53, while one of 1181.54 does not.
	/// </summary>
	private static bool Coincide(LibroBancoFilaDTO fila, IReadOnlyList<decimal> importes, string? texto)
	{
		if (importes.Count > 0)
		{
			var monto = Math.Abs(fila.Monto);
			var doceAsume = importes.Any(i => Math.Abs(monto - i) <= ToleranciaImporte);
			if (!doceAsume)
			{
				return false;
			}
		}

		if (string.IsNullOrWhiteSpace(texto))
		{
			return true;
		}

		// Compara sin acentos y en minúsculas.
		var buscado = Plano(texto);
		// A row matches if the text appears in any of the concept, reference, observation or
		// voucher fields. Empty or null fields never match.
		return Plano(fila.Movimi).Contains(buscado, StringComparison.Ordinal)
			|| Plano(fila.NumChe).Contains(buscado, StringComparison.Ordinal)
			|| Plano(fila.Observ).Contains(buscado, StringComparison.Ordinal)
			|| Plano(fila.Nrocom).Contains(buscado, StringComparison.Ordinal);
	}

	/// <summary>
	/// Splits text with Unicode FormD, drops the combining marks and lowercases the rest, so
	/// "Depósito" and "DEPOSITO" both become "deposito".
	/// </summary>
	internal static string Plano(string? texto)
	{
		if (string.IsNullOrEmpty(texto))
		{
			return string.Empty;
		}

		var sb = new StringBuilder(texto.Length);
		var descompuesto = texto.Normalize(NormalizationForm.FormD);
		foreach (var c in descompuesto)
		{
			if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
			{
				sb.Append(char.ToLowerInvariant(c));
			}
		}

		return sb.ToString();
	}

	/// <summary>
	/// Accepts JSON numbers, or strings where a comma decimal is turned into a point, so "1181,53"
	/// reads as 1181.53. Every value is stored as its absolute value.
	/// </summary>
	private static bool LeerImportes(JsonElement arguments, out List<decimal> importes, out string error)
	{
		importes = new List<decimal>();
		error = string.Empty;
		if (!arguments.TryGetProperty("importes", out var raiz) || raiz.ValueKind != JsonValueKind.Array)
		{
			return true;
		}

		foreach (var item in raiz.EnumerateArray())
		{
			decimal valor;
			if (item.ValueKind == JsonValueKind.Number && item.TryGetDecimal(out var numero))
			{
				valor = numero;
			}
			else if (item.ValueKind == JsonValueKind.String
					 && decimal.TryParse(item.GetString()?.Replace(',', '.'),
						 System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var texto))
			{
				valor = texto;
			}
			else
			{
				error = "`importes` tiene que ser una lista de números, por ejemplo [1181.53, 776.25].";
				return false;
			}

			importes.Add(Math.Abs(valor));
			// The count is checked after each add, so the error fires on the 201st value.
			if (importes.Count > 200)
			{
				error = "`importes` admite hasta 200 valores por llamada.";
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// An empty or missing value yields the default's date with no time part. Otherwise only the
	/// exact yyyy-MM-dd form is accepted, and any other format is an error.
	/// </summary>
	private static bool LeerFecha(JsonElement arguments, string nombre, DateTime porDefecto, out DateTime fecha, out string error)
	{
		error = string.Empty;
		var crudo = ToolArguments.GetString(arguments, nombre)?.Trim();
		if (string.IsNullOrEmpty(crudo))
		{
			fecha = porDefecto.Date;
			return true;
		}

		if (DateTime.TryParseExact(crudo, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
				System.Globalization.DateTimeStyles.None, out fecha))
		{
			return true;
		}

		error = $"`{nombre}` tiene que ser yyyy-MM-dd (por ejemplo 2025-04-30).";
		return false;
	}

	private static string Moneda(decimal valor) => valor.ToString("N2", Cultura);

	/// <summary>
	/// Builds the single-account answer. The saldo and totals lines come from the service for the
	/// whole period and state, while the counts and rows reflect the amount and text filters.
	/// </summary>
	private static string Render(
		CuentaBancaria cuenta,
		LibroBancoResponseDTO respuesta,
		List<LibroBancoFilaDTO> coinciden,
		bool filtrado,
		DateTime desde,
		DateTime hasta,
		int tipoFecha,
		int conciliado,
		int limite)
	{
		var sb = new StringBuilder();
		sb.Append("## Libro banco — ").Append(cuenta.Descripcion)
			.Append(" (cuenta #").Append(cuenta.Numero).Append(')');
		if (respuesta.CuentaDeshabilitada)
		{
			sb.Append(" · deshabilitada");
		}

		sb.Append('\n');

		sb.Append("Período ").Append(desde.ToString("dd/MM/yyyy"))
			.Append(" al ").Append(hasta.ToString("dd/MM/yyyy"))
			.Append(" por fecha de ")
			.Append(tipoFecha switch { 1 => "vencimiento", 2 => "conciliación", _ => "movimiento" })
			.Append(". Estado: ")
			.Append(conciliado switch { 0 => "sin conciliar", 1 => "conciliados", _ => "todos" })
			.Append(".\n");

		sb.Append("Saldo inicial ").Append(Moneda(respuesta.SaldoInicial))
			.Append(" · débitos ").Append(Moneda(respuesta.TotalDebitos))
			.Append(" · créditos ").Append(Moneda(respuesta.TotalCreditos))
			.Append(" · saldo final ").Append(Moneda(respuesta.SaldoFinal))
			.Append(" (del período con el estado elegido, sin los filtros de importe o texto).\n");

		if (filtrado)
		{
			sb.Append(coinciden.Count).Append(" de ").Append(respuesta.Filas.Count)
				.Append(" movimientos del período coinciden con el filtro.\n");
		}
		else
		{
			sb.Append(respuesta.Filas.Count).Append(" movimientos en el período.\n");
		}

		if (coinciden.Count == 0)
		{
			sb.Append(filtrado
				? "\nNinguno coincide: en este período y con este estado ese dato no está en el libro banco de esta cuenta."
				: "\nNo hay movimientos en el período.");
			return sb.ToString();
		}

		sb.Append('\n');

		// Only the first limite matches are printed, in the order the service returned them.
		var mostrados = coinciden.Take(limite).ToList();
		foreach (var f in mostrados)
		{
			RenderFila(sb, f);
		}

		if (coinciden.Count > limite)
		{
			sb.Append("\nHay ").Append(coinciden.Count - limite)
				.Append(" movimientos más. Afiná con `importes`, `texto`, `estado` o un período menor.\n");
		}

		return sb.ToString();
	}

	private static void RenderFila(StringBuilder sb, LibroBancoFilaDTO f)
	{
		sb.Append("- ").Append(f.Fecha.ToString("dd/MM/yyyy"))
			.Append(" · asiento ").Append(f.Asient).Append('/').Append(f.Reglon)
			.Append(" · ").Append(f.Movimi.Trim());
		if (!string.IsNullOrWhiteSpace(f.NumChe))
		{
			sb.Append(" · ref ").Append(f.NumChe.Trim());
		}

		// A row with a non-zero Debe prints as a debit; otherwise its Haber prints as a credit.
		sb.Append(f.Debe != 0m ? " · débito " + Moneda(f.Debe) : " · crédito " + Moneda(f.Haber));

		// Reconciled rows add the reconciliation date and, when present, the bank statement
		// reference.
		sb.Append(!f.Concil
			? " · sin conciliar"
			: $" · conciliado {f.FecCon:dd/MM/yyyy}" +
			  (string.IsNullOrWhiteSpace(f.ExtCon) ? string.Empty : " (extracto " + f.ExtCon.Trim() + ")"));
		sb.Append('\n');
	}

	/// <summary>
	/// Identifica a una cuenta de dos maneras: el número interno del ERP (lo que la lista
	/// devuelve en el #) y el número de cuenta que figura en el banco.
	/// </summary>
	internal sealed record CuentaBancaria(short Numero, string Banco, string Ctaban, short Moneda, bool Deshabilitada, short BancoNumero)
	{
		/// <summary>
		/// The label used in headings and in the per-amount lines, for example "Banco X -
		/// 0012-3456-7".
		/// </summary>
		public string Descripcion => Banco.Trim() + " - " + Ctaban.Trim();
	}
}
