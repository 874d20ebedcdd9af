using System.Collections.Concurrent;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Sql;

namespace RalbeTia.Sdk.Codigo;

/// <summary>
/// Trae de la base de la empresa la lógica que vive en ella (procedimientos, triggers, vistas y
/// funciones) con su texto, para que <c>base_grep</c> y <c>base_leer</c> busquen en memoria. Se lee
/// con el ejecutor de sólo lectura del usuario y queda guardada por empresa un rato: la lógica de
/// la base cambia poco y leerla entera en cada llamada es caro.
/// </summary>
public sealed class LogicaDeLaBase
{
    private static readonly TimeSpan Vigencia = TimeSpan.FromMinutes(10);
    private static readonly SqlReadLimits Limites = new(TimeoutSeconds: 60, MaxRows: 20_000, MaxBytes: 64_000_000);

    private readonly ConcurrentDictionary<string, (DateTime Cuando, LecturaDeBase Lectura)> _porEmpresa =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Los objetos de la base de datos del usuario; con <see cref="LecturaDeBase.Error"/> si no se pudo leer.</summary>
    public async Task<LecturaDeBase> LeerAsync(IReadOnlySqlExecutor sql, AgentPrincipal principal, CancellationToken cancellationToken)
    {
        var motor = sql.MotorDe(principal);
        var clave = principal.AliasDatos + "|" + motor;
        if (_porEmpresa.TryGetValue(clave, out var vista) && DateTime.UtcNow - vista.Cuando < Vigencia)
            return vista.Lectura;

        var consultas = string.Equals(motor, "postgresql", StringComparison.OrdinalIgnoreCase)
            || string.Equals(motor, "postgres", StringComparison.OrdinalIgnoreCase)
            ? ConsultasPostgres
            : ConsultasFirebird;

        var objetos = new List<ObjetoDeBase>();
        foreach (var (tipo, consulta) in consultas)
        {
            var resultado = await sql.ExecuteAsync(principal, consulta, Limites, cancellationToken).ConfigureAwait(false);
            if (resultado.EngineError != null)
                return new LecturaDeBase(Array.Empty<ObjetoDeBase>(), resultado.EngineError);
            foreach (var fila in resultado.Rows)
                objetos.Add(Armar(tipo, fila));
        }

        var lectura = new LecturaDeBase(
            objetos.OrderBy(o => o.Tipo, StringComparer.Ordinal).ThenBy(o => o.Nombre, StringComparer.OrdinalIgnoreCase).ToList(),
            null);
        _porEmpresa[clave] = (DateTime.UtcNow, lectura);
        return lectura;
    }

    // Columnas de cada consulta: nombre, tabla (o vacío), detalle (o vacío), texto.
    private static ObjetoDeBase Armar(string tipo, object?[] fila)
    {
        string Texto(int i) => i < fila.Length ? Convert.ToString(fila[i], System.Globalization.CultureInfo.InvariantCulture)?.Trim() ?? string.Empty : string.Empty;
        var nombre = Texto(0);
        var tabla = Texto(1);
        var detalle = tipo == "trigger" ? DetalleDeTrigger(tabla, Texto(2)) : Texto(2);
        var texto = Texto(3).Replace("\r\n", "\n");
        if (tipo == "procedimiento" && nombre.Length > 0 && detalle == "funcion")
        {
            tipo = "funcion";
            detalle = string.Empty;
        }
        else if (tipo == "procedimiento" && detalle == "procedimiento")
        {
            detalle = string.Empty;
        }
        return new ObjetoDeBase(nombre, tipo, texto, detalle, tabla);
    }

    /// <summary>El momento del trigger: en Firebird viene como número (RDB$TRIGGER_TYPE), en PostgreSQL ya como texto.</summary>
    private static string DetalleDeTrigger(string tabla, string momento)
    {
        var cuando = momento switch
        {
            "1" => "before insert",
            "2" => "after insert",
            "3" => "before update",
            "4" => "after update",
            "5" => "before delete",
            "6" => "after delete",
            _ => momento,
        };
        return string.IsNullOrEmpty(tabla) ? cuando : $"{tabla}, {cuando}";
    }

    private static readonly (string Tipo, string Sql)[] ConsultasFirebird =
    [
        ("procedimiento", "SELECT TRIM(RDB$PROCEDURE_NAME), '', '', RDB$PROCEDURE_SOURCE FROM RDB$PROCEDURES WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0"),
        ("trigger", "SELECT TRIM(RDB$TRIGGER_NAME), TRIM(RDB$RELATION_NAME), RDB$TRIGGER_TYPE, RDB$TRIGGER_SOURCE FROM RDB$TRIGGERS WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0"),
        ("vista", "SELECT TRIM(RDB$RELATION_NAME), '', '', RDB$VIEW_SOURCE FROM RDB$RELATIONS WHERE RDB$VIEW_BLR IS NOT NULL AND COALESCE(RDB$SYSTEM_FLAG, 0) = 0"),
        ("funcion", "SELECT TRIM(RDB$FUNCTION_NAME), '', '', RDB$FUNCTION_SOURCE FROM RDB$FUNCTIONS WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0 AND RDB$FUNCTION_SOURCE IS NOT NULL"),
    ];

    private static readonly (string Tipo, string Sql)[] ConsultasPostgres =
    [
        ("procedimiento", "SELECT p.proname, '', CASE p.prokind WHEN 'p' THEN 'procedimiento' ELSE 'funcion' END, pg_get_functiondef(p.oid) FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace WHERE n.nspname NOT IN ('pg_catalog', 'information_schema') AND p.prokind IN ('f', 'p')"),
        ("trigger", "SELECT t.tgname, c.relname, '', pg_get_triggerdef(t.oid) FROM pg_trigger t JOIN pg_class c ON c.oid = t.tgrelid WHERE NOT t.tgisinternal"),
        ("vista", "SELECT table_name, '', '', view_definition FROM information_schema.views WHERE table_schema NOT IN ('pg_catalog', 'information_schema')"),
    ];
}
