/*
 * Handles administrative export actions against a database chosen by alias. Action statements are
 * checked inside a transaction that is rolled back, then run with parameters merged from filters
 * and row fields, and each run can be logged as audit text split into fixed-size parts. Rows sent
 * by the client are typed using each column's declared CLR type name and loaded into a DataTable,
 * which is either posted to an external API or written as a plain XLSX. A cached login token is
 * kept for that API. Filter option searches first check that the requested table and column may be
 * read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using SabioAPI.Extensions;
using SabioAPI.Interfaces;
using SabioAPI.Services.Domain;
using QuataTia.DTOs;
using QuataTia.DTOs.Exportaciones;
using SabioDbContext;

namespace SabioAPI.Services;

public partial class ExportacionesAdminService : IExportacionesAdminService {

	/// <summary>
	/// Audit case code passed to the event log by GrabarAuditoriaAsync.
	/// </summary>
	private const string CasoAuditoriaSql = "EXPSQLAUD";
	/// <summary>
	/// Maximum characters per audit part, not counting the "Parte i de n" header that is added when
	/// there is more than one part.
	/// </summary>
	private const int LargoParteAuditoria = 7500;
	/// <summary>
	/// Name of the client-side check column, which is dropped from uploads but kept in the plain
	/// Excel.
	/// </summary>
	private const string ColumnaCheck = "CHK_LIST_";
	/// <summary>
	/// Default number of search results, used when the caller gives no positive tope;
	/// TopeBuscadorCompleto caps any explicit tope.
	/// </summary>
	private const int TopeBuscador = 50;
	private const int TopeBuscadorCompleto = 2000;

	private readonly IHttpContextAccessor _ctx;
	private readonly ISabioDbContextFactory _dbFactory;
	private readonly IReportesConDbContextService _reportes;
	private readonly IReportesSistemaService _reportesSistema;
	private readonly IArchivoTemporalService _archivosTemporales;
	private readonly IUseCaseEventLogService _logs;
	private readonly ISistemaConfigService _sistemaConfig;
	private readonly ICacheService _cache;
	private readonly IHttpClientFactory _httpClientFactory;
	private readonly IVersionesService _versiones;
	private readonly IOBJGenericService _objGenerico;

	private const uint EstiloFecha = 1u;
	private const uint EstiloDecimal = 2u;
	private const uint EstiloEntero = 3u;
	private const uint EstiloEncabezado = 4u;
	private const uint EstiloTitulo = 5u;
	private const uint EstiloFiltros = 6u;
	private const uint EstiloTotalDecimal = 7u;
	private const uint EstiloTotalEntero = 8u;

	private const string ClaveNroExportacion = "NroExportacion";
	private const string TipoVersionInforme = "EXPORTACION";
	private const string TipoFotoInforme = "XML";

	/// <summary>
	/// Keeps buttons in the order given and skips any with blank parameters or statement, or whose
	/// parameters yield an empty NOMBRE value.
	/// </summary>
	private static List<FuncionExportacionDTO> FuncionesDelEsquema(params (int numero, string parametros, string sentencia)[] botones) {
		List<FuncionExportacionDTO> funciones = new();
		foreach ((int numero, string parametros, string sentencia) in botones) {
			if (!HayTexto(parametros) || !HayTexto(sentencia)) { continue; }
			string nombre = NombreFuncion(parametros);
			if (nombre.Length > 0) {
				funciones.Add(new FuncionExportacionDTO { Numero = numero, Nombre = nombre });
			}
		}
		return funciones;
	}

	private static string NombreFuncion(string parametros) {
		// The text is uppercased before extraction, so the key is matched as NOMBRE and the
		// returned name comes back uppercased as well.
		string texto = (parametros ?? string.Empty).ToUpper();
		return FuncionesComunes.ExtractTexto(ref texto, "NOMBRE", string.Empty, ";", "=");
	}

	// Los filtros aportan su primer valor; los campos de la fila pisan a los filtros del mismo nombre.
	private static Dictionary<string, object?> ParametrosSentencia(Dictionary<string, object?> filtros, Dictionary<string, object?>? fila) {
		// The case-insensitive comparer lets a row field "codigo" override a filter named
		// "CODIGO".
		Dictionary<string, object?> parametros = new(StringComparer.OrdinalIgnoreCase);
		foreach (KeyValuePair<string, object?> filtro in filtros) {
			parametros[filtro.Key] = FiltrosVarios.Primero(filtro.Value);
		}
		if (fila != null) {
			foreach (KeyValuePair<string, object?> campo in fila) {
				parametros[campo.Key] = campo.Value;
			}
		}
		return parametros;
	}

	// Prepara la sentencia dentro de una transacción que siempre se deshace: devuelve null si es válida o el mensaje de error.
	public async Task<string?> PrepararSentenciaAccionAsync(string alias, string sql, IEnumerable<string> parametros) {
		using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
		DbConnection connection = db.Database.GetDbConnection();
		// The context may already hold an open connection, so it is opened only when needed.
		if (connection.State != ConnectionState.Open) {
			await connection.OpenAsync();
		}
		await using DbTransaction tx = await connection.BeginTransactionAsync();
		try {
			using DbCommand cmd = connection.CreateCommand();
			cmd.Transaction = tx;
			cmd.CommandText = sql;
			// Names that differ only in case are bound once. Each parameter is DBNull because only
			// preparation is tested, never execution.
			foreach (string nombre in parametros.Distinct(StringComparer.OrdinalIgnoreCase)) {
				DbParameter parametro = cmd.CreateParameter();
				parametro.ParameterName = nombre;
				parametro.Value = DBNull.Value;
				cmd.Parameters.Add(parametro);
			}
			// Preparing sends the statement to the server, so syntax errors and unknown objects
			// show up here as DbException.
			await cmd.PrepareAsync();
			return null;
		}
		catch (DbException ex) {
			return ex.Message;
		}
		finally {
			// The rollback in finally runs even after a successful return. Exceptions other than
			// DbException still propagate once the rollback is done.
			await tx.RollbackAsync();
		}
	}

	/// <summary>
	/// Runs on the caller's connection and sets no transaction, so opening the connection and
	/// committing are up to the caller. Only DbException becomes a (false, message) result; other
	/// exceptions propagate.
	/// </summary>
	private static async Task<(bool ok, string? error)> EjecutarSentenciaAsync(DbConnection connection, string sql, Dictionary<string, object?> filtros, Dictionary<string, object?>? fila) {
		using DbCommand cmd = connection.CreateCommand();
		cmd.CommandText = sql;
		foreach (KeyValuePair<string, object?> par in ParametrosSentencia(filtros, fila)) {
			DbParameter parametro = cmd.CreateParameter();
			parametro.ParameterName = par.Key;
			object? valor = par.Value;
			// Empty strings are sent as NULL, so a blank filter or cell matches the SQL NULL
			// semantics instead of ''.
			if (valor is string texto && string.IsNullOrEmpty(texto)) {
				valor = null;
			}
			parametro.Value = valor ?? DBNull.Value;
			LecturaComoFirebird.TipoComoFirebird(parametro);
			cmd.Parameters.Add(parametro);
		}
		try {
			await cmd.ExecuteNonQueryAsync();
			return (true, null);
		}
		catch (DbException ex) {
			return (false, ex.Message);
		}
	}

	/// <summary>
	/// Lazily yields the audit text in 7500-character slices. For example, 16000 characters gives
	/// ceil(16000/7500)=3 parts of 7500, 7500 and 1000 characters, each prefixed with "Parte i de
	/// 3". The header lines are always present, so there is always at least one part.
	/// </summary>
	private static IEnumerable<LogAuditoriaFila> PartesAuditoria(int numero, string nombreEsquema, string accion, string etapa, string sql, Dictionary<string, object?> parametros, bool ok, string? error) {
		StringBuilder sb = new();
		sb.Append("Exportación: ").Append(numero).Append(" - ").Append(nombreEsquema).Append("\r\n");
		// A blank action name is recorded as "Función SQL".
		sb.Append("Acción: ").Append(string.IsNullOrWhiteSpace(accion) ? "Función SQL" : accion).Append("\r\n");
		sb.Append("Etapa: ").Append(etapa).Append("\r\n");
		sb.Append("Resultado: ").Append(ok ? "Correcto" : "Error").Append("\r\n");
		if (!ok && !string.IsNullOrWhiteSpace(error)) {
			sb.Append("Detalle del error: ").Append(error).Append("\r\n");
		}
		sb.Append("SQL ejecutado:\r\n").Append(sql).Append("\r\n");
		sb.Append("Parámetros:\r\n");
		if (parametros.Count == 0) {
			sb.Append("(sin parámetros)\r\n");
		}
		foreach (KeyValuePair<string, object?> par in parametros) {
			sb.Append(par.Key).Append(" = ").Append(FormatearParametroAuditoria(par.Value)).Append("\r\n");
		}
		string texto = sb.ToString();
		int partes = Math.Max(1, (int)Math.Ceiling(texto.Length / (double)LargoParteAuditoria));
		for (int i = 0; i < partes; i++) {
			int inicio = i * LargoParteAuditoria;
			string parte = texto.Substring(inicio, Math.Min(LargoParteAuditoria, texto.Length - inicio));
			if (partes > 1) {
				parte = $"Parte {i + 1} de {partes}\r\n{parte}";
			}
			// Every part carries the export number and the reference "EXP-{numero}", which lets
			// the parts be matched up again.
			yield return new LogAuditoriaFila(parte, numero, $"EXP-{numero}", null, null);
		}
	}

	private static string FormatearParametroAuditoria(object? valor) {
		// Both C# null and DBNull print "(NULL)". Dates use the round-trip "O" format, and other
		// values use the invariant culture, so the log does not depend on server locale.
		if (valor is null || valor is DBNull) {
			return "(NULL)";
		}
		if (valor is DateTime fecha) {
			return fecha.ToString("O", CultureInfo.InvariantCulture);
		}
		return Convert.ToString(valor, CultureInfo.InvariantCulture) ?? string.Empty;
	}

	/// <summary>
	/// Uses its own context and SaveChanges, so the audit is stored on its own. Any failure is only
	/// logged, so an audit error never changes the action's result.
	/// </summary>
	private async Task GrabarAuditoriaAsync(string alias, int numero, List<LogAuditoriaFila> filas) {
		if (filas.Count == 0) {
			return;
		}
		try {
			using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
			await _logs.AgregarPendientesAsync(db, UsuarioErp(), CasoAuditoriaSql, filas, default);
			await db.SaveChangesAsync();
		}
		catch (Exception ex) {
			MyLogger.logger.Error(ex, $"No se pudo grabar la auditoría EXPSQLAUD de la exportación {numero}");
		}
	}

	private short UsuarioErp() {
		// A missing claim, non-numeric text, or a value outside the short range (for example
		// "70000") all resolve to user 0.
		string? valor = _ctx.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
		return short.TryParse(valor, out short usuario) ? usuario : (short)0;
	}

	private static List<Dictionary<string, object?>> TiparFilas(AccionFilasRequestDTO request) {
		// When column names repeat without regard to case, the first column's type wins. Values
		// whose column has no declared type get a null type and pass through ValorDeColumna
		// unchanged.
		Dictionary<string, string> tipos = request.Columnas
			.GroupBy(c => c.Nombre, StringComparer.OrdinalIgnoreCase)
			.ToDictionary(g => g.Key, g => g.First().TipoClr, StringComparer.OrdinalIgnoreCase);
		return request.Filas
			.Select(f => FilaComoDiccionario(f).ToDictionary(
				kv => kv.Key,
				kv => ValorDeColumna(DbParameterExtensions.UnwrapForDb(kv.Value), tipos.GetValueOrDefault(kv.Key)),
				StringComparer.OrdinalIgnoreCase))
			.ToList();
	}

	private static object? ValorDeColumna(object? valor, string? tipoClr) {
		if (valor == null) {
			return null;
		}
		// String input is parsed according to the declared type. Text that does not parse is
		// returned as the original string rather than failing, and blank text for a non-string
		// type becomes null.
		if (valor is string texto) {
			if (tipoClr is null or "String") {
				return texto;
			}
			if (string.IsNullOrWhiteSpace(texto)) {
				return null;
			}
			switch (tipoClr) {
				case "DateTime":
					if (DateTime.TryParse(texto, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime fecha)) {
						return fecha;
					}
					return texto;
				case "Decimal":
				case "Double":
				case "Single":
					// All floating types parse to decimal, so "12.5" for a Double column yields
					// 12.5m. TablaDeFilas later converts it to the column type.
					if (decimal.TryParse(texto, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal numeroDecimal)) {
						return numeroDecimal;
					}
					return texto;
				case "Int16":
				case "Int32":
				case "Int64":
					if (long.TryParse(texto, NumberStyles.Any, CultureInfo.InvariantCulture, out long entero)) {
						return entero;
					}
					return texto;
				case "Boolean":
					// Only "1" or "true" in any casing is true. Any other text, such as "yes",
					// becomes false.
					return texto == "1" || texto.Equals("true", StringComparison.OrdinalIgnoreCase);
				default:
					return texto;
			}
		}
		// Non-string values are normalized: Decimal to decimal, Double to double, and all integer
		// types to long. Single and unlisted types are returned unchanged.
		switch (tipoClr) {
			case "Decimal" when valor is IConvertible convDecimal:
				return convDecimal.ToDecimal(CultureInfo.InvariantCulture);
			case "Double" when valor is IConvertible convDouble:
				return convDouble.ToDouble(CultureInfo.InvariantCulture);
			case "Int16" or "Int32" or "Int64" when valor is IConvertible convEntero:
				return convEntero.ToInt64(CultureInfo.InvariantCulture);
		}
		return valor;
	}

	private static DataTable TablaDeFilas(AccionFilasRequestDTO request, bool sinCheck) {
		DataTable tabla = new("Datos");
		foreach (VistaPreviaColumnaDTO columna in request.Columnas) {
			if (tabla.Columns.Contains(columna.Nombre)) { continue; }
			if (sinCheck && string.Equals(columna.Nombre, ColumnaCheck, StringComparison.OrdinalIgnoreCase)) { continue; }
			// An unknown TipoClr, for which Type.GetType finds nothing, falls back to a string
			// column.
			tabla.Columns.Add(columna.Nombre, Type.GetType("System." + columna.TipoClr) ?? typeof(string));
		}
		foreach (Dictionary<string, object?> fila in TiparFilas(request)) {
			DataRow row = tabla.NewRow();
			foreach (DataColumn dc in tabla.Columns) {
				object? valor = fila.GetValueOrDefault(dc.ColumnName);
				// ValorDeColumna produces long or decimal, so the value is converted to the exact
				// column type, for example long 5 to an Int32 column. An overflow throws, and the
				// public callers catch that. Byte arrays are left as they are.
				if (valor != null && dc.DataType != typeof(string) && valor is not byte[] && valor.GetType() != dc.DataType && valor is IConvertible conv) {
					valor = conv.ToType(dc.DataType, CultureInfo.InvariantCulture);
				}
				// Columns missing from the row are filled with DBNull. Row keys that have no
				// matching column are dropped.
				row[dc] = valor ?? DBNull.Value;
			}
			tabla.Rows.Add(row);
		}
		return tabla;
	}

	public async Task<AccionFilasResponseDTO> SubirDatosAsync(int numero, AccionFilasRequestDTO request) {
		try {
			// The check column is excluded before posting. Any exception is turned into an error
			// message in the response instead of being rethrown.
			return await EnviarPostAsync(numero, GetAlias(), TablaDeFilas(request, true));
		}
		catch (Exception ex) {
			MyLogger.logger.Error(ex, $"Error al subir por API la exportación {numero}");
			return new AccionFilasResponseDTO { ErrorMessage = "Error al subir: " + ex.Message };
		}
	}

	// El token se guarda en caché por alias; con forzar se ignora el guardado y se pide uno nuevo.
	private async Task<string?> TokenApiExternaAsync(HttpClient http, string alias, string urlLogin, string jsonLogin, bool forzar) {
		string claveCache = "exportaciones:api-token:" + alias;
		if (!forzar) {
			string? guardado = await _cache.GetAsync<string>(claveCache);
			if (!string.IsNullOrEmpty(guardado)) {
				return guardado;
			}
		}
		// Reached only on a cache miss or when forzar is true. Without a login URL there is no
		// token.
		if (!HayTexto(urlLogin)) {
			return null;
		}
		using HttpResponseMessage login = await http.PostAsync(urlLogin, new StringContent(jsonLogin ?? string.Empty, Encoding.UTF8, "application/json"));
		if (!login.IsSuccessStatusCode) {
			// A failed login returns null and caches nothing, so the next call tries again.
			return null;
		}
		string cuerpo = await login.Content.ReadAsStringAsync();
		// The body must be a JSON object. If it is not, Parse throws to the caller. Only a
		// non-empty token is cached, for VigenciaTokenApi.
		string? token = JObject.Parse(cuerpo)["token"]?.ToString();
		if (!string.IsNullOrEmpty(token)) {
			await _cache.SetAsync<string>(claveCache, token, VigenciaTokenApi);
		}
		return token;
	}

	public ExportacionCombinadaResponse ExcelPlanoDeFilas(int numero, AccionFilasRequestDTO request) {
		try {
			// The check column is kept here, and the sheet columns follow the table's column
			// order.
			DataTable tabla = TablaDeFilas(request, false);
			string[] columnas = tabla.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
			return new ExportacionCombinadaResponse {
				Success = true,
				Content = GenerarXlsx(tabla, columnas, false, null),
				FileName = $"ExcelPlano_{numero}.xlsx",
				ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
			};
		}
		catch (Exception ex) {
			MyLogger.logger.Error(ex, $"Error en ExcelPlanoDeFilas(num={numero})");
			return FallaExportacion(ex.Message);
		}
	}

	private async Task<bool> PuedeLeerTablaDeFiltroAsync(SabioDbContext.SabioDbContext db, string tablafo, string campfo) {
		string tabla = (tablafo ?? string.Empty).Trim().ToUpperInvariant();
		string campo = (campfo ?? string.Empty).Trim().ToUpperInvariant();
		// The column blocklist is checked first, so a forbidden column is refused even on
		// otherwise allowed tables. An empty campo skips this check.
		if (campo.Length > 0 && (ColumnaSecreta.IsMatch(campo) || (tabla == "USUARIOS" && campo == "URL"))) {
			MyLogger.logger.Warning("Filtro de informe: se pidió la columna {Campo} de {Tabla}, que no se entrega", campo, tabla);
			return false;
		}
		// After that, access is granted by the fixed template tables, then by any export entry
		// whose Tablafo names the table, and finally by design permission.
		if (PlantillasDeFiltro.Tablas.Contains(tabla)) {
			return true;
		}
		if (await db.Entradaexportaciones.AsNoTracking().AnyAsync(e => e.Tablafo != null && e.Tablafo.ToUpper() == tabla)) {
			return true;
		}
		return await PuedeDisenarAsync();
	}

	public async Task<List<SelectOption>> OpcionesTextosAsync(OpcionesTextosRequestDTO req) {
		List<SelectOption> opciones = new();
		// At most 200 distinct non-blank keys are used, and duplicates are removed with
		// case-sensitive comparison. Each key runs its own lookup with no search text, and the
		// results are concatenated, so options can repeat.
		IEnumerable<string> claves = (req.Claves ?? new List<string>())
			.Where(c => !string.IsNullOrWhiteSpace(c))
			.Distinct()
			.Take(200);
		foreach (string clave in claves) {
			opciones.AddRange(await BuscarOpcionesAsync(req.Tablafo, req.Campfo, null, clave));
		}
		return opciones;
	}

	public async Task<List<SelectOption>> BuscarOpcionesAsync(string tablafo, string campfo, string? buscar, string? clave, string? plantilla = null, string? padreCampo = null, IReadOnlyList<string>? padreValores = null, int tope = 0) {
		string tabla = (tablafo ?? string.Empty).Trim().ToUpperInvariant();
		if (tabla.Length == 0) {
			return new List<SelectOption>();
		}
		string texto = (buscar ?? string.Empty).Trim().ToUpper();
		string? claveBuscada = string.IsNullOrWhiteSpace(clave) ? null : clave.Trim();
		using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(GetAlias());
		if (!await PuedeLeerTablaDeFiltroAsync(db, tabla, campfo)) {
			return new List<SelectOption>();
		}
		// A positive tope is capped at 2000, for example 5000 becomes 2000. Zero or a negative
		// tope uses 50. The MOVCONTABLES and RECIBOS branches do not receive this limit.
		int limite = tope > 0 ? Math.Min(tope, TopeBuscadorCompleto) : TopeBuscador;
		try {
			return tabla switch {
				"CUENTAS" => await CuentasParaExportar(db, texto, claveBuscada, plantilla, limite),
				"ARTICULOS" => await BuscarArticulosAsync(db, texto, claveBuscada, limite),
				"MOVCONTABLES" => await MovimientosParaExportar(texto, db, false, claveBuscada),
				"RECIBOS" => await MovimientosParaExportar(texto, db, true, claveBuscada),
				_ => await BuscarEnTablaAsync(db, tabla, campfo, texto, claveBuscada, padreCampo, padreValores, limite)
			};
		}
		catch (Exception ex) {
			MyLogger.logger.Warning(ex, "BuscarOpcionesAsync tablafo={Tablafo} campfo={Campfo}", tablafo, campfo);
			return new List<SelectOption>();
		}
	}
}
