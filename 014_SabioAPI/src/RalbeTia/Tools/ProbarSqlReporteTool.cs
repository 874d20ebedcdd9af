using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services;
using QuataTia.DTOs.Exportaciones;

namespace SabioAPI.RalbeTia.Tools
{
    /// <summary>
    /// Qué deja <see cref="ProbarSqlReporteTool.ExecuteAsync"/> para que
    /// <see cref="ProponerInformeTool"/> la levante sin volver a mandar el SQL.
    /// La tool de proponer es de un solo parámetro: si perdiera al primer
    /// mensaje, el modelo volvía a escribir el SQL entero y se equivocaba igual.
    /// </summary>
    public sealed record InformePruebaGuardada(
        string Sql,
        List<EntradaExportacionDTO> Entradas,
        Dictionary<string, object?> Filtros);

    /// <summary>
    /// Antes de proponer un informe lo prueba sobre la empresa: columnas del
    /// alias, filas y, sobre todo, el PLAN de Firebird.
    /// </summary>
    /// <remarks>
    /// Es el paso que faltaba. El asistente de informes escribía el SQL, lo
    /// proponía y guardaba el informe: si el SQL no corría o si el plan era
    /// un barrido de la tabla grande, el informe quedaba en la base y se
    /// rompía al primer click. Acá el SQL corre contra los datos de verdad,
    /// en un borrador que se descarta: nunca escribe.
    ///
    /// Usa el mismo <see cref="SabioAPI.Services.IExportacionesAdminService"/>
    /// que la pestaña Probar del escritorio.
    /// </remarks>
    public sealed class ProbarSqlReporteTool : IAgentTool
    {
        public const string ToolName = "probar_sql_reporte";

        /// <summary>
        /// Tipo de la ficha con la última prueba.
        /// </summary>
        public const string TipoPrueba = "informe-prueba";

        private readonly IExportacionesAdminService _exportaciones;
        private readonly RalbeTiaPropuestaStore _propuestas;

        public ProbarSqlReporteTool(IExportacionesAdminService exportaciones, RalbeTiaPropuestaStore propuestas)
        {
            _exportaciones = exportaciones;
            _propuestas = propuestas;
        }

        public ToolDescriptor Descriptor { get; } = new()
        {
            Name = ToolName,
            Description =
                "Ejecuta un SELECT/WITH candidato contra esta empresa, sin grabar nada. Es tool\r\n" +
                "del especialista de informes.\r\n\r\n" +
                "Recibe el SQL y las entradas inline (key, tipo, valdef). Hay que probar con un\r\n" +
                "valor de ejemplo para cada @KEY obligatoria. Si el SQL explota, el informe no\r\n" +
                "existe. 0 filas no es error: igual se publica.\r\n\r\n" +
                "Devuelve columnas, hasta 20 filas, PLAN de Firebird, índices y warnings de\r\n" +
                "performance (NATURAL sobre tabla grande → reescribí). Cada @TOKEN del SQL\r\n" +
                "tiene que tener su entrada: si falta, no llames a `proponer_informe`. Avisa\r\n" +
                "también los alias largos para la cantidad de columnas: acortalos acá, antes de\r\n" +
                "proponer, así se propone una sola vez.",

            ParametersSchema = new System.Text.Json.Nodes.JsonObject
            {
                ["type"] = "object",
                ["properties"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["sql"] = new System.Text.Json.Nodes.JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Consulta SELECT o WITH ... SELECT en dialecto Firebird."
                    },
                    ["entradas"] = InformeToolJson.EsquemaEntradas(
                        "Los filtros del informe, uno por @KEY del SQL. Ej.: " +
                        "[{\"key\":\"DESDE\",\"tipo\":40,\"nombre\":\"Desde\"},{\"key\":\"HASTA\",\"tipo\":40,\"nombre\":\"Hasta\"}]."),
                    ["filtros"] = InformeToolJson.EsquemaFiltros(
                        "Valor de ejemplo para cada @KEY obligatoria, para correr la prueba. " +
                        "Fechas ISO. Ej.: {\"DESDE\":\"2026-09-01\",\"HASTA\":\"2026-09-30\"}.")
                },
                ["required"] = new System.Text.Json.Nodes.JsonArray("sql")
            },

            Category = ToolCategory.DatabaseRead,
            RequiredCapability = "agent.reportes",
            RequiereAlcanceEmpresa = true,

            Limits = new ToolLimits(MaxResultChars: 14_000, TimeoutSeconds: 40)
        };

        /// <summary>
        /// Shown to the user while the call runs; it does not depend on the arguments.
        /// </summary>
        public string DescribeCall(JsonElement arguments) => "Probando el SQL del informe contra datos reales";

        public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
        {
            // A missing or non-string sql becomes empty and is rejected before any query reaches
            // the company database.
            string sql = ToolArguments.GetString(arguments, "sql") ?? string.Empty;
            if (string.IsNullOrWhiteSpace(sql))
            {
                return ToolResult.Error("Falta `sql`.");
            }

            SqlReportePreviewRequestDTO request = new()
            {
                Sql = sql,
                Entradas = InformeToolJson.LeerEntradas(arguments, "entradas"),
                Filtros = InformeToolJson.LeerFiltros(arguments, "filtros"),
                Top = 20
            };

            SqlReportePreviewResponseDTO prueba = await _exportaciones
                .ProbarSqlCandidatoLibreAsync(context.Principal.AliasDatos, request)
                .ConfigureAwait(false);

            // A failed run returns before anything is saved, so a prueba_id is only ever issued
            // for SQL that actually ran.
            if (!prueba.Ok)
            {
                return ToolResult.Error(ConPista(prueba.Error ?? "El SQL no corrió."), new Dictionary<string, object?>
                {
                    ["elapsed_ms"] = prueba.ElapsedMs
                });
            }

            // La prueba viaja como ID, no como parámetros de la tool de proponer.
            // El modelo falló el mismo dato varias veces: `filtros` puede perderse y
            // reescribirlo gasta una ronda entera. Además la tool es un solo parámetro.
            string pruebaId = _propuestas.Guardar(
                context.Principal.Alias,
                context.Principal.Usuario,
                TipoPrueba,
                new InformePruebaGuardada(sql, request.Entradas, request.Filtros));

            StringBuilder builder = new();
            builder.Append("prueba_id: ").Append(pruebaId).Append(" — pasalo a proponer_informe en vez de volver a escribir sql, entradas y filtros.\n\n");
            builder.Append("## Prueba OK (").Append(prueba.ElapsedMs).Append(" ms, ").Append(prueba.TotalFilasLeidas).Append(" filas de muestra");
            if (prueba.Truncado)
            {
                builder.Append(", truncado");
            }
            builder.Append(")\n\nColumnas: ");
            builder.Append(string.Join(", ", prueba.Columnas.Select(c => c.Nombre))).Append('\n');

            if (prueba.Filas.Count > 0)
            {
                builder.Append("\nMuestra:\n");
                List<string> columnas = prueba.Columnas.Select(c => c.Nombre).ToList();
                int n = 0;
                foreach (Dictionary<string, object?> fila in prueba.Filas)
                {
                    n++;
                    builder.Append(n).Append(". ");
                    // Only the first 8 columns are shown per row to keep the result under the
                    // 14,000-character limit; missing keys print as "null".
                    builder.Append(string.Join(" · ", columnas.Take(8).Select(c => c + "=" + Formato(fila.GetValueOrDefault(c)))));
                    builder.Append('\n');
                }
            }
            else
            {
                // Zero rows is not an error: the test is still saved and a prueba_id returned,
                // since an empty period can be valid.
                builder.Append("\nSin filas con esos filtros. Puede estar bien (período vacío) o el WHERE está mal.\n");
            }

            string? avisoAlias = AvisoAliasLargos(prueba.Columnas.Select(c => c.Nombre).ToList());
            if (avisoAlias != null)
            {
                builder.Append("\n- ").Append(avisoAlias);
            }

            // Warnings about a missing configured output are dropped because a report still being
            // tested has no output yet; performance warnings from the preview are always kept.
            foreach (string aviso in prueba.Warnings.Where(w => !w.Contains("no tiene una salida configurada", StringComparison.Ordinal)).Concat(prueba.PerformanceWarnings))
            {
                builder.Append("\n- Advertencia: ").Append(aviso);
            }

            if (!string.IsNullOrWhiteSpace(prueba.Plan))
            {
                builder.Append("\n\nPLAN:\n").Append(prueba.Plan);
            }

            return ToolResult.Ok(builder.ToString(), new Dictionary<string, object?>
            {
                ["filas"] = prueba.TotalFilasLeidas,
                ["columnas"] = prueba.Columnas.Count,
                ["elapsed_ms"] = prueba.ElapsedMs,
                ["prueba"] = pruebaId
            });
        }

        /// <summary>
        /// Avisa qué alias no entran en el encabezado para la cantidad de
        /// columnas visibles, así se acortan antes de proponer.
        /// </summary>
        private static string? AvisoAliasLargos(IReadOnlyList<string> columnas)
        {
            List<string> visibles = columnas
                .Where(c => !string.IsNullOrWhiteSpace(c) && !string.Equals(c, "COLOR_FONDO", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (visibles.Count == 0)
            {
                return null;
            }

            // The header cap depends on how many columns are visible, so more columns mean a
            // shorter allowed alias; COLOR_FONDO and blank names are excluded because they are not
            // shown as headers.
            int tope = SabioAPI.Services.Domain.SalidasInformeArmado.TopeEncabezado(visibles.Count);
            List<string> largos = visibles.Where(c => c.Length > tope).ToList();
            if (largos.Count == 0)
            {
                return null;
            }

            return $"Alias largos para {visibles.Count} columnas (el encabezado entra con hasta {tope} caracteres): {string.Join(", ", largos.Take(8))}. Acortá esos AS y volvé a probar ANTES de proponer, una sola vez: si después queda alguno largo, proponé igual. Si es el "
                + "cambio de un informe existente, sólo las columnas que agregaste: las que ya tenía quedan como están. Una columna que va oculta (ids) no cuenta.";
        }

        /// <summary>
        /// El error crudo de FirebirdSql viene sin contexto: "Unable to cast
        /// object of type 'System.Int32' to type 'System.String'". Un modelo
        /// chico lee eso y concluye que el informe no corre, en vez de entender
        /// que faltó poner el valor entre comillas.
        /// </summary>
        private static string ConPista(string error)
        {
            // Only this cast failure gets an extra hint; any other error text is returned
            // unchanged.
            if (!error.Contains("Unable to cast object of type", StringComparison.Ordinal))
            {
                return error;
            }

            return error + " Suele ser un valor de ejemplo de otro tipo que la columna con la que se compara (un número contra un código de texto, o al revés): mandá ese filtro como texto entre comillas (\"0\") o con el tipo de la columna, y revisá el `tipo` de su entrada.";
        }

        /// <summary>
        /// Values are formatted with the es-AR culture, so decimals and dates in the sample read
        /// the way users of the company see them.
        /// </summary>
        private static string Formato(object? valor) => valor is null
            ? "null"
            : Convert.ToString(valor, System.Globalization.CultureInfo.GetCultureInfo("es-AR")) ?? string.Empty;
    }
}
