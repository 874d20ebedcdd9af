/*
 * Describes one table or view as Markdown text for the SQL console agent. It checks access first,
 * then normalizes the requested name and matches it against an identifier pattern. Next it reads
 * the columns from the catalog service; an empty result triggers a second catalog lookup that
 * tells a procedure apart from a missing object. For each column it combines catalog metadata with
 * the model's own descriptions. Indexes come last from a separate database context, and a failure
 * there only drops the index section.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Comunes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using SabioAPI.Services;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Estructura real de una tabla o vista: columnas con tipo, PK, FK y descripción de
/// negocio, columnas calculadas, índices y la descripción del modelo.
/// </summary>
/// <remarks>
/// Es la tool antirruido del especialista: acota la respuesta a la tabla que se
/// pidió en vez de volcar todo el catálogo. La FK (qué tabla hace referencia) y los
/// índices son lo que necesita para optimizar el SQL; la descripción de negocio dice
/// qué representa cada columna.
///
/// Scope: <see cref="ConsolaSqlIaReglas.ValidarAcceso"/> actúa antes de tocar la base
/// y el descriptor exige alcance de empresa.
/// </remarks>
public sealed class DescribirTablaTool : IAgentTool
{
    public const string ToolName = "describir_tabla";

    #region constantes

    /// <summary>
    /// Upper bound on listed columns; anything beyond it is summarized as a count after the list.
    /// </summary>
    private const int MaxColumnas = 150;

    /// <summary>
    /// Accepts only a bare identifier: a letter or underscore first, then letters, digits,
    /// underscore or $. "V_SALDOS" passes, while "1ABC", "A B" or any text with quotes, dots or
    /// semicolons is rejected before it reaches the catalog.
    /// </summary>
    private static readonly Regex Identificador = new(
        @"^[A-Za-z_][A-Za-z0-9_$]*$", RegexOptions.Compiled);

    #endregion constantes

    #region IAgentTool

    public DescribirTablaTool(ISqlCatalogService catalogo, IConfiguracionEmpresasService empresas, ISabioDbContextFactory dbFactory)
    {
        _catalogo = catalogo;
        _empresas = empresas;
        _dbFactory = dbFactory;
    }

    #endregion IAgentTool

    #region campos privados

    private readonly ISqlCatalogService _catalogo;
    private readonly IConfiguracionEmpresasService _empresas;
    private readonly ISabioDbContextFactory _dbFactory;

    #endregion campos privados

    #region IAgentTool

    /// <summary>
    /// The schema requires a single string `tabla`; capability, company scope and the
    /// 12000-character / 30-second limits gate and bound every call.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description = """
            Devuelve la estructura real de una tabla o vista de la base: columnas con tipo, NOT
            NULL, PK, FK (tabla.columna destino), columnas calculadas, índices y la descripción del
            modelo si la hay. Es tool del especialista de la consola SQL.

            Usala antes de nombrar una columna o armar un JOIN: la FK te dice contra qué se une.
            Para optimizar, los índices dicen qué filtro puede usar el PLAN. Una tabla por
            llamada: si necesitás varias, pedilas todas en la misma vuelta. No lee datos: para
            eso, `probar_select`.
            """,
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["tabla"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Nombre exacto de la tabla o vista, en mayúsculas (COMPROBANTES, V_SALDOS).",
                },
            },
            ["required"] = new JsonArray("tabla"),
        },
        Category = ToolCategory.Read,
        RequiredCapability = "agent.consola.sql",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(MaxResultChars: 12000, TimeoutSeconds: 30),
    };

    /// <summary>
    /// Echoes the raw argument, not the normalized name, so a null argument yields the prefix
    /// alone.
    /// </summary>
    public string DescribeCall(JsonElement arguments)
        => "Leyendo la estructura de " + ToolArguments.GetString(arguments, "tabla");

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // Access is checked before the arguments are parsed or the database is touched.
        var denegado = ConsolaSqlIaReglas.ValidarAcceso(context, _empresas);
        if (denegado != null) return ToolResult.Error(denegado);

        // A missing argument becomes an empty string, and the pattern then rejects it because it
        // needs at least one character. For example, ` "comprobantes" ` becomes COMPROBANTES:
        // whitespace is trimmed, then the surrounding quotes, then the text is upper-cased.
        var tabla = (ToolArguments.GetString(arguments, "tabla") ?? string.Empty)
            .Trim().Trim('"').ToUpperInvariant();
        if (!Identificador.IsMatch(tabla))
            return ToolResult.Error("Falta `tabla` o no es un nombre válido (letras, números y _).");

        // The same data alias selects the tenant database for the catalog lookups and for the
        // index query.
        var alias = context.Principal.AliasDatos!;
        var columnas = await _catalogo.ObtenerColumnasAsync(alias, tabla, cancellationToken).ConfigureAwait(false);
        // An empty column list is the only signal that the name is not a table or view.
        if (columnas.Count == 0)
        {
            // No existe como tabla: puede ser un SP (que no tiene "columnas") u otra cosa.
            var catalogo = await _catalogo.ObtenerCatalogoAsync(alias, cancellationToken).ConfigureAwait(false);
            // The comparison ignores case, so a procedure stored in any casing still matches the
            // upper-cased name.
            if (catalogo.Procedures.Any(p => string.Equals(p.Name, tabla, StringComparison.OrdinalIgnoreCase)))
                return ToolResult.Ok(
                    tabla + " es un procedimiento, no una tabla. Si es seleccionable se consulta como `SELECT * FROM " +
                    tabla + "(parámetros)`; probalo con `probar_select`.");
            return ToolResult.Error($"No existe la tabla o vista '{tabla}' en esta base. Buscala con `buscar_tablas`.");
        }

        // The model description may be absent, so every use of it below goes through
        // null-conditional access.
        var doc = EsquemaDescripciones.De(tabla);
        var sb = new StringBuilder();
        // The header reports the full column count, e.g. "## COMPROBANTES (42 columnas)", even
        // when the list is truncated.
        sb.Append("## ").Append(tabla).Append(" (").Append(columnas.Count).Append(" columnas)\n");
        if (!string.IsNullOrWhiteSpace(doc?.Descripcion))
            sb.Append(doc.Descripcion).Append('\n');
        sb.Append('\n');

        foreach (var col in columnas.Take(MaxColumnas))
        {
            // A column with no reported type prints "?" in place of the type.
            sb.Append("- ").Append(col.Name).Append(' ').Append(col.Type ?? "?");
            if (col.PrimaryKey) sb.Append(" PK");
            if (!col.Nullable) sb.Append(" NOT NULL");
            if (!string.IsNullOrWhiteSpace(col.ForeignTable))
                sb.Append(" FK→").Append(col.ForeignTable).Append('.').Append(col.ForeignColumn);
            if (!string.IsNullOrWhiteSpace(col.ComputedSource))
                sb.Append(" CALCULADA");
            // A description from the catalog takes precedence; the model's per-column text is used
            // only when the catalog has none.
            var descripcion = !string.IsNullOrWhiteSpace(col.Description)
                ? col.Description
                : doc?.Columnas.GetValueOrDefault(col.Name);
            // Long descriptions are cut to 140 characters plus "…", so a 200-character text shows
            // its first 140.
            if (!string.IsNullOrWhiteSpace(descripcion))
                sb.Append(" — ").Append(descripcion.Length <= 140 ? descripcion : descripcion[..140] + "…");
            sb.Append('\n');
        }

        // With 180 columns, 150 lines are listed and then "… y 30 columnas más." is appended.
        if (columnas.Count > MaxColumnas)
            sb.Append("… y ").Append(columnas.Count - MaxColumnas).Append(" columnas más.\n");

        // An empty index list, whether none exist or the read failed, omits the whole "Índices"
        // section.
        var indices = await IndicesAsync(alias, tabla).ConfigureAwait(false);
        if (indices.Count > 0)
        {
            sb.Append("\nÍndices:\n");
            foreach (var indice in indices)
            {
                sb.Append("- ").Append(indice.Indice).Append(" (")
                    .Append(string.Join(", ", indice.Columnas)).Append(')');
                if (indice.Unico) sb.Append(" único");
                if (!indice.Activo) sb.Append(" INACTIVO");
                sb.Append('\n');
            }
        }

        // The metadata carries the total column count, not the number of lines actually listed.
        return ToolResult.Ok(sb.ToString(), new Dictionary<string, object?>
        {
            ["columnas"] = columnas.Count,
            ["indices"] = indices.Count,
        });
    }

    /// <summary>
    /// Índices vía el mismo helper del admin.
    /// Es dato de apoyo: si falla se devuelve lista vacía y la estructura se informa igual.
    /// </summary>
    private async Task<List<QuataTia.DTOs.Exportaciones.SqlIndiceTablaDTO>> IndicesAsync(string alias, string tabla)
    {
        try
        {
            // The context is disposed when the method returns, after the awaited index query has
            // completed.
            using var db = _dbFactory.CreateDbContext(alias);
            return await SqlConsultaHelper.ObtenerIndicesAsync(db, new List<string> { tabla }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The error is logged as a warning and swallowed, so the column description is still
            // returned.
            MyLogger.logger.Warning(ex, "describir_tabla: no se pudieron leer los índices de {Tabla} en {Alias}", tabla, alias);
            return new List<QuataTia.DTOs.Exportaciones.SqlIndiceTablaDTO>();
        }
    }

    #endregion IAgentTool
}
