/*
 * Runs a candidate SELECT for the SQL console agent and reports columns, sample rows, timing,
 * warnings and the Firebird plan. The order is fixed: access check, a syntactic check that only
 * SELECT/WITH passes, execution through the exports service with row and time caps, and then
 * recording of the statement in the shared console session. The session is written only after a
 * successful run, so rejected or failing SQL is never recorded. The output lists all column names,
 * while each sample row shows only a bounded subset of columns with shortened cell values.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services;
using QuataTia.DTOs.Exportaciones;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Prueba un SELECT contra la base del tenant: columnas, filas, tiempo, PLAN y
/// advertencias de rendimiento, en transacción de sólo lectura con timeout.
/// </summary>
/// <remarks>
/// Reutiliza lo que ya hace la consola SQL
/// (<see cref="IExportacionesAdminService.ProbarSqlCandidatoLibreAsync"/>): una sola
/// sentencia SELECT/WITH con tope de filas y tiempo.
///
/// Scope: <see cref="ConsolaSqlIaReglas.ValidarAcceso"/> actúa antes de tocar la base
/// y el descriptor exige alcance de empresa.
/// </remarks>
public sealed class ProbarSelectTool : IAgentTool
{
    public const string ToolName = "probar_select";

    #region constantes

    /// <summary>
    /// Passed as the row cap for the query, so the sample never exceeds 20 rows.
    /// </summary>
    private const int MaxFilas = 20;
    /// <summary>
    /// The per-query timeout is shorter than the descriptor's 25-second limit for the whole call.
    /// </summary>
    private const int TimeoutSegundos = 15;
    /// <summary>
    /// Limits how many columns appear in each sample row; the "Columnas" line still lists every
    /// column.
    /// </summary>
    private const int MaxColumnasMuestra = 12;

    #endregion constantes

    #region IAgentTool

    public ProbarSelectTool(IExportacionesAdminService exportaciones, IConfiguracionEmpresasService empresas, ConsolaSqlIaSesion sesion)
    {
        _exportaciones = exportaciones;
        _empresas = empresas;
        _sesion = sesion;
    }

    #endregion IAgentTool

    #region campos privados

    private readonly IExportacionesAdminService _exportaciones;
    private readonly IConfiguracionEmpresasService _empresas;
    /// <summary>
    /// A session shared with the console; successfully run SQL is recorded here.
    /// </summary>
    private readonly ConsolaSqlIaSesion _sesion;

    #endregion campos privados

    #region IAgentTool

    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description = """
            Ejecuta un SELECT o WITH … SELECT contra la base, en transacción de sólo lectura, y
            devuelve columnas, hasta 20 filas, el PLAN de Firebird y advertencias (NATURAL sobre
            tabla grande, tablas sin índice). Timeout 15 s. Es tool del especialista de la consola.

            Cualquier otra cosa (INSERT, UPDATE, DELETE, DDL, EXECUTE, varias sentencias) se
            rechaza: eso se propone como texto, nunca se prueba. Sin parámetros: poné valores
            literales de ejemplo. Probá exactamente el SQL que vas a proponer; si lo cambiás,
            volvé a probarlo. 0 filas no es error.
            """,
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["sql"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Una sola sentencia SELECT o WITH … SELECT en dialecto Firebird, sin parámetros.",
                },
            },
            ["required"] = new JsonArray("sql"),
        },
        Category = ToolCategory.Read,
        RequiredCapability = "agent.consola.sql",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(MaxResultChars: 10000, TimeoutSeconds: 25),
    };

    /// <summary>
    /// Returns a fixed text and does not echo the SQL.
    /// </summary>
    public string DescribeCall(JsonElement arguments) => "Probando el SELECT contra la base (sólo lectura)";

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        var denegado = ConsolaSqlIaReglas.ValidarAcceso(context, _empresas);
        if (denegado != null) return ToolResult.Error(denegado);

        // A missing argument becomes an empty string, which is then handed to the SELECT-only
        // validator.
        var sql = (ToolArguments.GetString(arguments, "sql") ?? string.Empty).Trim();
        var rechazo = SqlConsultaHelper.ValidarSqlSoloSelect(sql);
        if (rechazo != null)
            return ToolResult.Error(rechazo + " Esta tool sólo prueba lecturas: lo demás se propone como texto.");

        var alias = context.Principal.AliasDatos!;
        // Trailing semicolons are stripped before execution, so "SELECT * FROM X ;" runs as
        // "SELECT * FROM X".
        var resultado = await _exportaciones.ProbarSqlCandidatoLibreAsync(alias,
            new SqlReportePreviewRequestDTO { Sql = sql.TrimEnd(';').Trim(), Top = MaxFilas, TimeoutSeg = TimeoutSegundos }).ConfigureAwait(false);

        // A failed run still reports the elapsed milliseconds, and the session is left untouched.
        if (!resultado.Ok)
            return ToolResult.Error("Firebird rechazó el SQL: " + (resultado.Error ?? "error desconocido."),
                new Dictionary<string, object?> { ["elapsed_ms"] = resultado.ElapsedMs });

        // Lo probado queda marcado en la sesión.
        _sesion.MarcarProbada(sql);

        var plan = resultado.Plan; var advertencias = resultado.PerformanceWarnings;
        var sb = new StringBuilder();
        // ", hay más" is added when the service reports more rows than the cap allowed.
        sb.Append("## Prueba OK (").Append(resultado.ElapsedMs).Append(" ms, ").Append(resultado.TotalFilasLeidas).Append(" filas");
        if (resultado.Truncado) sb.Append(", hay más");
        sb.Append(")\n\nColumnas: ").Append(string.Join(", ", resultado.Columnas.Select(c => c.Nombre))).Append('\n');

        if (resultado.Filas.Count > 0)
        {
            // Cells are looked up by column name; a name missing from a row prints "null".
            var columnas = resultado.Columnas.Select(c => c.Nombre).Take(MaxColumnasMuestra).ToList();
            sb.Append("\nMuestra:\n");
            var n = 0;
            foreach (var fila in resultado.Filas)
                sb.Append(++n).Append(". ")
                    .Append(string.Join(" · ", columnas.Select(c => c + "=" + Formato(fila.GetValueOrDefault(c)))))
                    .Append('\n');
        }
        else
        {
            // Zero rows counts as success, with a prompt to check the WHERE clause.
            sb.Append("\nSin filas. Puede estar bien o el WHERE está mal: revisalo antes de proponer.\n");
        }

        // Warnings follow the sample, and the plan is appended last.
        foreach (var advertencia in advertencias)
            sb.Append("\n- Advertencia: ").Append(advertencia);

        if (!string.IsNullOrWhiteSpace(plan))
            sb.Append("\n\nPLAN:\n").Append(plan);

        return ToolResult.Ok(sb.ToString(), new Dictionary<string, object?>
        {
            ["filas"] = resultado.TotalFilasLeidas,
            ["columnas"] = resultado.Columnas.Count,
            ["elapsed_ms"] = resultado.ElapsedMs,
        });
    }

    /// <summary>Formato corto de un valor de celda para la muestra del modelo.</summary>
    private static string Formato(object? v)
    {
        if (v is null) return "null";
        // Values are formatted with the es-AR culture, so decimals use a comma separator; text
        // longer than 80 characters is cut to 80 plus "…".
        var texto = Convert.ToString(v, System.Globalization.CultureInfo.GetCultureInfo("es-AR")) ?? string.Empty;
        return texto.Length <= 80 ? texto : texto[..80] + "…";
    }

    #endregion IAgentTool
}
