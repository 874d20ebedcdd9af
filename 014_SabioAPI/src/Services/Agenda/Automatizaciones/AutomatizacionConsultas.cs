using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RalbeTia.Sdk;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Sql;
using SabioAPI.RalbeTia;

namespace SabioAPI.Services.Agenda.Automatizaciones;

/// <summary>
/// Runs automation queries through the shared read-only executor, with fixed limits of 45 seconds,
/// 20,000 rows and 8 MiB.
/// </summary>
public sealed class AutomatizacionConsultas
{
    private readonly IReadOnlySqlExecutor executor;

    // Tal como los usa el resto de la IA: la misma red de seguridad, no una propia.
    internal const int Segundos = 45;
    internal const int MaxFilas = 20_000;
    private const int MaxBytes = 8 * 1024 * 1024;

    internal const string DescripcionPermiso = "IA: ejecutar consultas SQL de solo lectura";

    public AutomatizacionConsultas(IReadOnlySqlExecutor executor) => this.executor = executor;

    internal static string Permiso => RalbeTiaCapabilityCodes.Resolver("agent.sql.libre").Codigo;

    public async Task<Resultado> EjecutarAsync(string alias, string sql, CancellationToken ct)
    {
        // The principal is always the fixed user "0", scoped to the company given by alias.
        var principal = new AgentPrincipal(alias, "automatizacion", 0.ToString(System.Globalization.CultureInfo.InvariantCulture), null) { Alcance = AgentDataScope.Empresa };
        // Trailing semicolons are removed, so "SELECT 1;;" is sent as "SELECT 1".
        var leida = await executor.ExecuteAsync(principal, sql.Trim().TrimEnd(';').Trim(),
            new SqlReadLimits(Segundos, MaxFilas, MaxBytes), ct);

        return new Resultado(leida.Columns, leida.Rows, leida.Truncated, leida.EngineError);
    }

    // Huella de lo que devolvió la consulta, para comparar cada corrida contra la anterior. Se arma con
    // la primera columna de cada fila.
    public static string Huella(Resultado r)
    {
        // An empty result gives an empty fingerprint, so two empty runs compare as equal.
        if (r.Filas.Count == 0) return string.Empty;
        // Orden fijo: la IA puede pedir otro ordenamiento y la huella no tiene que cambiar por eso.
        var claves = r.Filas.Select(f => (f.Length > 0 ? Convert.ToString(f[0] is DBNull ? null : f[0], CultureInfo.InvariantCulture)?.Trim() : string.Empty) ?? string.Empty)
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal);
        // The result is the first 16 hex characters of a SHA-256 hash, which is 64 bits.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', claves)))).Substring(0, 16);
    }

    // Reemplaza los :PARAMETROS por literales armados con el valor que devuelve "valor". Lo que está entre
    // comillas o dentro de comentarios se copia sin tocar, y "::" (casteo de PostgreSQL) no se toma como
    // parámetro. Si un parámetro no está permitido, devuelve el SQL original y el nombre de ese parámetro.
    public static (string Sql, string? Parametro) ConParametros(string sql, Func<string, (bool Permitido, object? Valor)> valor)
    {
        var resultado = new StringBuilder(sql.Length + 64);
        var i = 0;
        while (i < sql.Length)
        {
            var c = sql[i];
            var siguiente = i + 1 < sql.Length ? sql[i + 1] : '\0';

            // Comillas (simples o dobles, del estilo del texto) y comentarios se copian enteros: lo que
            // haya adentro no es un parámetro de verdad.
            if (c is '\'' or '"')
            {
                var fin = i + 1;
                // A doubled quote ("''") is an escaped quote and does not end the literal. A quote
                // left unclosed copies everything to the end of the text.
                while (fin < sql.Length && (sql[fin] != c || (fin + 1 < sql.Length && sql[fin + 1] == c)))
                    fin += sql[fin] == c ? 2 : 1;

                var copiado = Math.Min(fin + 1, sql.Length);
                resultado.Append(sql, i, copiado - i);
                i = copiado;
                continue;
            }

            // Comentarios: de línea (--) o de bloque (/* */). Tampoco tienen parámetros; se copian
            // enteros igual que las comillas de arriba.
            if (c == '-' && siguiente == '-')
            {
                var fin = sql.IndexOf('\n', i);
                fin = fin < 0 ? sql.Length : fin;
                resultado.Append(sql, i, fin - i);
                i = fin;
                continue;
            }

            if (c == '/' && siguiente == '*')
            {
                // A block comment left unclosed copies everything to the end of the text. Nested
                // comments are not tracked.
                var fin = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                fin = fin < 0 ? sql.Length : fin + 2;
                resultado.Append(sql, i, fin - i);
                i = fin;
                continue;
            }

            // Con ":" seguido de una letra arranca un parámetro; con "::" es un casteo de PostgreSQL y se
            // deja como está.
            if (c == ':' && (char.IsAsciiLetter(siguiente) || siguiente == '_')
                && !(i > 0 && sql[i - 1] == ':'))
            {
                var j = i + 1;
                while (j < sql.Length && (char.IsAsciiLetterOrDigit(sql[j]) || sql[j] == '$' || sql[j] == '_')) j++;
                var nombre = sql[(i + 1)..j];

                // The callback receives the name exactly as written. Only the name returned on
                // refusal is upper-cased.
                var (permitido, dato) = valor(nombre);
                if (!permitido)
                    return (sql, nombre.ToUpperInvariant());

                resultado.Append(Literal(dato));
                i = j;
                continue;
            }

            resultado.Append(c);
            i += 1;
        }
        return (resultado.ToString(), null);
    }

    private static string Literal(object? v) => v switch
    {
        null or DBNull => "NULL",
        bool b => b ? "1" : "0",
        DateTime fecha => "TIMESTAMP '" + fecha.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'",
        decimal or double or float or int or long or short or byte or sbyte or uint or ulong or ushort
            => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "NULL",
        _ => "'" + (Convert.ToString(v, CultureInfo.InvariantCulture) ?? string.Empty).Replace("'", "''") + "'"
    };

    private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");

    // Formato para mostrar un valor con la cultura argentina.
    public static string Texto(object? valor) => valor switch
    {
        null or DBNull => string.Empty,
        DateTime f => f.TimeOfDay == TimeSpan.Zero ? f.ToString("dd/MM/yyyy", Ar) : f.ToString("dd/MM/yyyy HH:mm", Ar),
        decimal d => d == decimal.Truncate(d) ? d.ToString("N0", Ar) : d.ToString("N2", Ar),
        double d => d.ToString("N2", Ar),
        float d => d.ToString("N2", Ar),
        IFormattable f => f.ToString(null, Ar),
        _ => Convert.ToString(valor, Ar)?.Trim() ?? string.Empty
    };

    public sealed record Resultado(IReadOnlyList<string> Columnas, IReadOnlyList<object?[]> Filas, bool Recortada, string? Error);
}
