using System.Text.RegularExpressions;
using RalbeTia.Sdk.Tools;
using SabioAPI.GlobalUsings;
using SabioAPI.Services;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Clasificación de SQL y control de acceso de la consola SQL con IA. Separado de la tool
/// para poder probarlo sin montar el contexto del SDK ni la conexión a una empresa.
/// </summary>
public static class ConsolaSqlIaReglas
{
    public const string RiesgoLectura = "lectura";
    public const string RiesgoEscritura = "escritura";
    public const string RiesgoDdl = "ddl";

    // TRUNCATE no entra en DDL: se clasifica como escritura.
    private static readonly Regex Ddl = new(
        @"(^|;)\s*(create|alter|drop|recreate|grant|revoke|comment\s+on|set\s+generator|set\s+statistics|declare\s+external)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex InicioLectura = new(@"^\s*(select|with)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Comentarios y blancos se normalizan para que no alteren el cotejo de consultas.
    private static readonly Regex Comentarios = new(@"/\*.*?\*/|--[^\r\n]*", RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex Espacios = new(@"\s+", RegexOptions.Compiled);

    public static string? Clasificar(string? sql)
    {
        if (string.IsNullOrWhiteSpace(sql)) return null;

        var limpio = SqlConsultaHelper.NormalizarSqlParaAnalisis(sql);
        // DDL is checked first: a script that mixes a select with a drop is DDL, not a read.
        if (Ddl.IsMatch(limpio)) return RiesgoDdl;

        // Each statement split by ';' must start with select or with to count as a read; any other
        // statement makes the whole script a write.
        var partes = limpio.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (partes.Length > 0 && partes.All(s => InicioLectura.IsMatch(s))) return RiesgoLectura;
        // Only semicolons and blanks left after cleaning give null, the same as empty input.
        return partes.Length > 0 ? RiesgoEscritura : null;
    }

    /// <summary>La defensa de acceso no depende de que el agente pregunte: se repite acá.</summary>
    public static string? ValidarAcceso(ToolExecutionContext context, IConfiguracionEmpresasService empresas)
    {
        // Order matters: the role check comes before looking up the company, so a non-root user
        // learns nothing about which aliases exist.
        if (!context.Principal.EsRoot)
            return "Esta herramienta es sólo para supervisores (InternoRoot).";

        var alias = context.Principal.AliasDatos;
        if (string.IsNullOrWhiteSpace(alias))
            return "Falta el alias de la empresa.";

        EmpresaConfig? config = empresas.ObtenerConfigPorAlias(alias);
        if (!EmpresaReadOnlySqlExecutor.TieneConexion(config))
            return $"La empresa '{alias}' no está configurada en este servidor o no tiene conexión.";

        // Null means access is allowed; any text is the refusal to show.
        return null;
    }

    public static string Normalizar(string? sql)
    {
        // Primero los comentarios y después los blancos: así "SELECT/*x*/1" y "SELECT 1" son la
        // misma consulta.
        var limpio = Comentarios.Replace(sql ?? string.Empty, " ");
        // Upper-casing also changes string literals, so queries that differ only in literal case
        // count as the same query.
        return Espacios.Replace(limpio, " ").Trim().TrimEnd(';').Trim().ToUpperInvariant();
    }
}
