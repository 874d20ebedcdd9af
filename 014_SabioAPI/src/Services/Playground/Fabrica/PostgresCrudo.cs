using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using Comunes.Models;
using Npgsql;
using NpgsqlTypes;

namespace SabioAPI.Services.Playground.Fabrica;

/// <summary>
/// El escritor de Postgres, sobre <c>ADO.NET</c> directo (Npgsql), para las bases del playground
/// (<c>cli_*</c>): abrir, crear, copiar o tirar, ejecutar y leer. <b>Sólo bases <c>cli_*</c></b>: el
/// nombre se valida antes de todo; lo demás son identificadores entre comillas.
/// </summary>
public sealed partial class PostgresCrudo
{
    /// <summary>El prefijo de las bases del playground: la migración sólo trabaja sobre bases <c>cli_*</c>.</summary>
    public const string Prefijo = "cli_";

    private readonly PlaygroundPostgresConfig _servidor;

    public PostgresCrudo(PlaygroundPostgresConfig servidor, string baseDatos)
    {
        // The name check runs before anything else is stored, so no instance can ever point at a
        // database outside the cli_ prefix.
        if (!NombreValido(baseDatos))
            throw new InvalidOperationException($"La migración sólo trabaja sobre bases {Prefijo}* de Postgres: se negó a tocar «{baseDatos}».");
        _servidor = servidor;
        Base = baseDatos;
    }

    public string Base { get; }

    /// <summary>Validador previo: identificador llano, en minúscula y con el prefijo de la fábrica.</summary>
    public static bool NombreValido(string? nombre) => nombre is not null && NombreBase().IsMatch(nombre);

    /// <summary>
    /// El nombre que le queda a una base copiada: el prefijo de la fábrica más las letras del origen
    /// (lo que no sea letra, número o guion bajo pasa a guion bajo, recortado a 50 caracteres).
    /// </summary>
    public static string NombrePara(string origen)
    {
        // Example: "  Mi Empresa-2024 " becomes "mi_empresa_2024"; runs of other characters
        // collapse into a single underscore.
        var sinAdorno = Regex.Replace(origen.Trim().ToLowerInvariant(), "[^a-z0-9_]+", "_").Trim('_');
        // A source that already carries the prefix would otherwise end up as "cli_cli_...".
        if (sinAdorno.StartsWith(Prefijo, StringComparison.Ordinal)) sinAdorno = sinAdorno[Prefijo.Length..];
        // Cutting at 50 keeps the result within the {1,50} limit of NombreBase. An origin with no
        // letters or digits leaves just "cli_", which NombreValido rejects.
        return Prefijo + (sinAdorno.Length > 50 ? sinAdorno[..50] : sinAdorno);
    }

    /// <summary>
    /// Cadena de la base con la que se trabaja: <c>Timezone</c> fijo porque <c>timestamp without
    /// time zone</c> no guarda zona, y sin la zona explícita se usaría la de la máquina donde corre el
    /// programa.
    /// </summary>
    public string Cadena => CadenaA(Base);

    /// <summary>
    /// Pooling is off, so each connection really closes on dispose; CommandTimeout 0 lets long
    /// copies run without a time limit.
    /// </summary>
    private string CadenaA(string baseDatos) => new NpgsqlConnectionStringBuilder
    {
        Host = _servidor.Servidor,
        Port = _servidor.Puerto,
        Username = _servidor.Usuario,
        Password = _servidor.Clave,
        Database = baseDatos,
        Pooling = false,
        CommandTimeout = 0,
        Timezone = "America/Argentina/Buenos_Aires",
    }.ToString();

    /// <summary>La conexión abierta (quien la pide la suelta).</summary>
    public async Task<NpgsqlConnection> AbrirAsync(CancellationToken ct)
    {
        var cn = new NpgsqlConnection(Cadena);
        await cn.OpenAsync(ct);
        return cn;
    }

    /// <summary>Si la base ya existe en el servidor.</summary>
    public async Task<bool> ExisteAsync(CancellationToken ct)
    {
        // Runs against the "postgres" database, because the target database may not exist yet; the
        // name is passed as the @n parameter.
        var n = await EscalarEnMantenimientoAsync<long>("SELECT count(*) FROM pg_database WHERE datname = @n", ct);
        return n > 0;
    }

    /// <summary>La versión del servidor, preguntada <b>en vivo</b>.</summary>
    public async Task<string> VersionAsync(CancellationToken ct) => await EscalarEnMantenimientoAsync<string>("SELECT version()", ct);

    /// <summary>
    /// Crea la base vacía, en UTF-8 y con el huso de Buenos Aires: TEMPLATE template0 y el
    /// <c>LOCALE_PROVIDER builtin C.UTF-8</c>, que ordena por código de carácter.
    /// </summary>
    public async Task CrearAsync(CancellationToken ct)
    {
        // The name can be concatenated here only because the constructor has already checked it
        // against ^cli_[a-z0-9_]{1,50}$.
        await EjecutarEnMantenimientoAsync("CREATE DATABASE \"" + Base + "\" TEMPLATE template0 ENCODING 'UTF8' "
                                         + "LOCALE_PROVIDER builtin BUILTIN_LOCALE 'C.UTF-8' LC_COLLATE 'C' LC_CTYPE 'C'", ct);
        // The database default time zone matches the one in the connection string, so connections
        // that do not set Timezone read timestamps the same way.
        await EjecutarEnMantenimientoAsync("ALTER DATABASE \"" + Base + "\" SET timezone TO 'America/Argentina/Buenos_Aires'", ct);
    }

    /// <summary>
    /// Crea la base como copia de otra base <c>cli_*</c> (la plantilla), con el mismo huso de Buenos Aires.
    /// </summary>
    public async Task CrearDesdeAsync(string plantilla, CancellationToken ct)
    {
        // The template name goes into the SQL as is, so it gets the same check as Base.
        if (!NombreValido(plantilla)) throw new InvalidOperationException($"La copia sólo sale de bases {Prefijo}*: se negó a usar «{plantilla}».");
        // Creating from a template needs it to have no open connections, and ALTER DATABASE must
        // still run separately because CREATE ... TEMPLATE does not take a timezone.
        await EjecutarEnMantenimientoAsync($"CREATE DATABASE \"{Base}\" TEMPLATE \"{plantilla}\" STRATEGY FILE_COPY", ct);
        await EjecutarEnMantenimientoAsync("ALTER DATABASE \"" + Base + "\" SET timezone TO 'America/Argentina/Buenos_Aires'", ct);
    }

    /// <summary>La base se va sin más: <c>FORCE</c> cierra las conexiones que queden.</summary>
    public async Task BorrarAsync(CancellationToken ct)
    {
        // IF EXISTS makes a second drop do nothing instead of failing.
        await EjecutarEnMantenimientoAsync("DROP DATABASE IF EXISTS \"" + Base + "\" WITH (FORCE)", ct);
    }

    /// <summary>Ejecuta sobre la base <c>cli_*</c> y confirma.</summary>
    public async Task EjecutarAsync(string sql, CancellationToken ct)
    {
        await using var cn = await AbrirAsync(ct);
        await using var tx = await cn.BeginTransactionAsync(ct);
        await using var cmd = new NpgsqlCommand(sql, cn, tx);
        await cmd.ExecuteNonQueryAsync(ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Intenta ejecutar y, si Postgres rechaza, devuelve el <c>MessageText</c> del error; si anda, null.
    /// </summary>
    public async Task<string?> IntentarAsync(string sql, CancellationToken ct)
    {
        // Only errors reported by the server are turned into text; cancellation and connection
        // failures still throw.
        try { await EjecutarAsync(sql, ct); return null; }
        catch (PostgresException ex) { return ex.MessageText; }
    }

    /// <summary>Todas las filas, con cada valor como texto invariante (NULL queda null).</summary>
    public async Task<List<string?[]>> FilasAsync(string sql, CancellationToken ct)
    {
        var filas = new List<string?[]>();
        await using var cn = await AbrirAsync(ct);
        await using var cmd = new NpgsqlCommand(sql, cn);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var fila = new string?[r.FieldCount];
            for (var i = 0; i < r.FieldCount; i++)
                fila[i] = r.IsDBNull(i) ? null : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture);
            filas.Add(fila);
        }
        return filas;
    }

    /// <summary>Todas las filas <b>tipadas</b>: los valores como vienen del motor (NULL queda null).</summary>
    public async Task<List<object?[]>> ValoresAsync(string sql, CancellationToken ct)
    {
        var filas = new List<object?[]>();
        await using var cn = await AbrirAsync(ct);
        await using var cmd = new NpgsqlCommand(sql, cn);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var fila = new object?[r.FieldCount];
            for (var i = 0; i < r.FieldCount; i++) fila[i] = r.IsDBNull(i) ? null : r.GetValue(i);
            filas.Add(fila);
        }
        return filas;
    }

    /// <summary>El primer dato de la primera fila como número (el <c>COUNT(*)</c> y parecidos).</summary>
    public async Task<long> NumeroAsync(string sql, CancellationToken ct)
    {
        var fila = await FilasAsync(sql, ct);
        // No rows or a non-numeric first value returns 0, which cannot be told apart from a real
        // zero.
        return fila.Count > 0 && long.TryParse(fila[0][0], out var n) ? n : 0;
    }

    /// <summary>Identificador a prueba de comillas (entre comillas dobles, en minúsculas).</summary>
    public static string Id(string nombre) => "\"" + nombre.Trim().ToLowerInvariant().Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Only doubles single quotes; null becomes the empty literal ''.
    /// </summary>
    public static string Literal(string? valor) => "'" + (valor ?? "").Replace("'", "''") + "'";

    private async Task EjecutarEnMantenimientoAsync(string sql, CancellationToken ct)
    {
        // CREATE and DROP DATABASE cannot run inside a transaction or on the database they touch,
        // so they go through a plain connection to "postgres".
        await using var cn = new NpgsqlConnection(CadenaA("postgres"));
        await cn.OpenAsync(ct);
        await using var cmd = new NpgsqlCommand(sql, cn);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private async Task<T?> EscalarEnMantenimientoAsync<T>(string sql, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(CadenaA("postgres"));
        await cn.OpenAsync(ct);
        await using var cmd = new NpgsqlCommand(sql, cn);
        // The parameter is bound only when the text mentions @n; otherwise it is not added.
        if (sql.Contains("@n", StringComparison.Ordinal)) cmd.Parameters.AddWithValue("n", Base);
        // A null or a value of another type comes back as default(T).
        return await cmd.ExecuteScalarAsync(ct) is T t ? t : default;
    }

    [GeneratedRegex("^cli_[a-z0-9_]{1,50}$")]
    private static partial Regex NombreBase();
}
