/*
 * Checks and normalizes a table name, builds a column query on the engine's metadata views that
 * matches the backend reported for the caller, runs it through the read-only executor and turns
 * the rows into a column list for the model. Errors come back as tool errors.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using RalbeTia.Sdk.Sql;

namespace RalbeTia.Sdk.Tools.BuiltIn;

/// <summary>
/// Devuelve las columnas reales de una tabla del alcance empresa, leídas de los metadatos del motor.
/// </summary>
public sealed class EsquemaTablaTool : IAgentTool
{
	public const string ToolName = "esquema_tabla";

	/// <summary>
	/// An uppercase letter, then uppercase letters, digits or underscores. Matching runs after
	/// upper-casing, so "movcontables" passes, while "1TABLA" or "MOV-CONT" are rejected. No quote
	/// can get through into the SQL text.
	/// </summary>
	private static readonly Regex NombreTabla = new(
		@"^[A-Z][A-Z0-9_]*$",
		RegexOptions.Compiled | RegexOptions.CultureInvariant);

	private readonly IReadOnlySqlExecutor _executor;

	public EsquemaTablaTool(IReadOnlySqlExecutor executor)
	{
		Descriptor = new ToolDescriptor
		{
			Name = ToolName,
			Description =
				"Devuelve las columnas reales de una tabla de la empresa activa (nombre y tipo).\r\n\r\n" +
				"Usala cuando un SELECT falló por columna o tabla desconocida, o cuando no conocés la\r\n" +
				"estructura de la tabla. COMPROBANTES, USECASE, PARAMETROS y MOVCONTABLES no necesitan\r\n" +
				"esquema previo. Si una tabla no existe en esta base, el error te lo dice: probar otro\r\n" +
				"nombre candidato es válido.\r\n\r\n" +
				"La documentación escribe los campos con un guion bajo final que NO existe en la base\r\n" +
				"(DESCRI_ → DESCRI).\r\n\r\n" +
				"No sirve para leer datos: para eso usá sql_readonly.",
			ParametersSchema = new JsonObject
			{
				["type"] = "object",
				["properties"] = new JsonObject
				{
					["tabla"] = new JsonObject
					{
						["type"] = "string",
						["description"] = "Nombre de la tabla, en mayúsculas (COMPROBANTES, MOVCONTABLES, USECASE).",
					},
				},
				["required"] = new JsonArray("tabla"),
			},
			Category = ToolCategory.Lectura,
			RequiredCapability = "agent.sql.libre",
			RequiereAlcanceEmpresa = true,
			Limits = new ToolLimits(MaxResultChars: 20_000, TimeoutSeconds: 20),
		};

		_executor = executor;
	}

	public ToolDescriptor Descriptor { get; }

	public string DescribeCall(JsonElement arguments)
	{
		var tabla = ToolArguments.GetString(arguments, "tabla");
		// With no table given, the call has no label.
		return string.IsNullOrWhiteSpace(tabla) ? string.Empty : "columnas de " + tabla.Trim().ToUpperInvariant();
	}

	public async Task<ToolResult> ExecuteAsync(
		JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
	{
		// Trimming and upper-casing come before the regex check: " usecase " becomes "USECASE" and
		// passes.
		var tabla = ToolArguments.GetString(arguments, "tabla")?.Trim().ToUpperInvariant();
		if (string.IsNullOrWhiteSpace(tabla) || !NombreTabla.IsMatch(tabla))
			return ToolResult.Error(
				"El parámetro 'tabla' tiene que ser un identificador Firebird (letras, números y " +
				"guion bajo). Ejemplo: COMPROBANTES.");

		// Firebird lee los metadatos de RDB$RELATION_FIELDS y Postgres de information_schema.
		// UPPER y TRIM dejan el nombre igual en los dos: en Postgres viene en minúscula y en
		// Firebird con blancos. El nombre de la tabla ya pasó por NombreTabla.
		var motor = _executor.MotorDe(context.Principal);
		// Any engine value other than "postgres" takes the Firebird branch. Postgres compares
		// against the lower-cased name, because its catalog holds unquoted names in lowercase.
		var sql = motor == "postgres"
			? "SELECT UPPER(column_name) AS COLUMNA" +
				" FROM information_schema.columns" +
				" WHERE table_schema = current_schema() AND table_name = '" + tabla.ToLowerInvariant() + "'" +
				" ORDER BY ordinal_position"
			: "SELECT TRIM(RDB$FIELD_NAME) AS COLUMNA" +
				" FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_NAME = '" + tabla + "'" +
				" ORDER BY RDB$FIELD_POSITION";

		var result = await _executor.ExecuteAsync(
				context.Principal,
				sql,
				new SqlReadLimits(15, 400, 80_000),
				cancellationToken)
			.ConfigureAwait(false);

		// The engine error is checked first, so a failed query is never reported as a missing
		// table.
		if (result.EngineError != null)
			return ToolResult.Error("El motor rechazó la consulta de esquema:\n" + result.EngineError);

		// The metadata views return no rows for a name that has no table in the current schema or
		// database, so zero rows reads as "table not found".
		if (result.Rows.Count == 0)
			return ToolResult.Error(
				"No existe la tabla '" + tabla + "' en esta empresa. Verificá el nombre (está en mayúsculas).");

		var sb = new StringBuilder();
		// For a table with 12 columns the text starts "USECASE: 12 columnas", followed by one "-
		// NAME" line per column in position order.
		sb.Append(tabla).Append(": ").Append(result.Rows.Count).Append(" columnas\n");
		sb.Append("Los nombres son literales: no les agregues guion bajo al final.\n\n");
		foreach (var fila in result.Rows)
			sb.Append("- ").Append(fila[0]).Append('\n');

		// The facts carry the normalized name and the column count.
		return ToolResult.Ok(
			sb.ToString(),
			facts: new Dictionary<string, object?> { ["tabla"] = tabla, ["columnas"] = result.Rows.Count });
	}
}
