using Comunes;
using Npgsql;
using SabioAPI.Interfaces;
using SabioAPI.Services.Esquema;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using static Comunes.FuncionesComunes;
using SabioAPI.GlobalUsings;

namespace SabioAPI.Services.PuestaAlDia;

public sealed class EstructuraPostgres
{
    private IConnectionPoolConfiguration _pool;
    public EstructuraPostgres(IConnectionPoolConfiguration pool) => _pool = pool;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// El modelo y su huella se calculan una sola vez por proceso: son matemática sobre
    /// el modelo, que es fijo mientras corre la API.
    private static readonly Lazy<(EsquemaPostgres.Modelo Modelo, string Huella, string HuellaBiblioteca)> Modelo = new(() =>
    {
        var modelo = EsquemaPostgres.Armar();
        var sb = new StringBuilder();
        foreach (var tabla in modelo.Tablas)
        {
            sb.AppendLine(EsquemaPostgres.CrearTabla(tabla));
            sb.AppendJoin('\n', EsquemaPostgres.Comentarios(tabla));
            sb.AppendLine();
        }
        // Sequences go after the other objects, so a change to either one shifts the model
        // fingerprint.
        foreach (var o in modelo.Objetos.Concat(modelo.Secuencias)) sb.AppendLine(o.Sql);
        // la biblioteca de objetos lleva su propia huella: un cambio que cae sólo sobre
        // ella no cambia la del modelo
        var biblioteca = string.Concat(PuestaAlDiaPostgres.Biblioteca().Select(b => b.Nombre + b.Sql));
        // The criterion number is appended to the hash, so raising Criterio turns every stored
        // stamp into a mismatch and forces a full recheck.
        return (modelo, $"{Hash(sb.ToString())}:{Criterio}", Hash(biblioteca));
    });

    /// Cuántas veces se reintenta, contra la misma base y el mismo modelo, lo que no entró.
    private const int MaxIntentos = 3;

    /// Versión del criterio con que se arma la huella: subirla obliga a revisar de nuevo
    /// todas las bases.
    private const int Criterio = 1;

    /// Registro del arranque, por base PostgreSQL de la empresa.
    private sealed record Sello(string Huella, string HuellaBiblioteca, long Base, DateTime Fecha,
        int Cambios, int Aplicados, int Intentos, List<string> Fallidos);

    public async Task<string?> PonerAlDiaAsync(EmpresaConfig empresa, CancellationToken ct)
    {
        // This is computed only on first use and then shared by every company in the process.
        var (modelo, huella, huellaBiblioteca) = Modelo.Value;

        await using var cn = new NpgsqlConnection(_pool.GenerarConnectionStringPostgres(empresa));
        await cn.OpenAsync(ct);

        /// En PostgreSQL una base recreada con el mismo nombre es otro objeto (otro OID):
        /// un sello viejo no cuenta.
        await using var cmd = new NpgsqlCommand(
            "SELECT oid::bigint, shobj_description(oid, 'pg_database') FROM pg_database WHERE datname = current_database()", cn);
        long oid; string? comentario;
        await using (var lector = await cmd.ExecuteReaderAsync(ct))
        {
            // The row always exists because the query filters on the current database.
            await lector.ReadAsync(ct);
            oid = lector.GetInt64(0);
            comentario = lector.IsDBNull(1) ? null : lector.GetString(1);
        }
        // The database comment reads as an in-progress migration, so this pass does nothing and
        // writes no stamp.
        if (comentario == "Sabio: migración en curso")
            return null;

        var sello = Leer(empresa.Alias);
        var mismaBase = sello is not null && sello.Base == oid && sello.Huella == huella
            && sello.HuellaBiblioteca == huellaBiblioteca;
        // The stamp matches this database, model and library. Skip when nothing failed, or when
        // the failures have already used up MaxIntentos tries.
        if (mismaBase && (sello!.Fallidos.Count == 0 || sello.Intentos >= MaxIntentos))
            return null;

        // The plan is computed again on every pass, so a retry only reapplies what is still
        // missing.
        var plan = await PuestaAlDiaPostgres.PlanAsync(cn, modelo, ct);
        var r = await PuestaAlDiaPostgres.AplicarAsync(cn, plan, ct);

        /// Lo que no entró en esta pasada, más lo que no entró de la biblioteca de objetos
        /// cuando ésta es nueva para la base o no entró entera la vez anterior: cambiada la
        /// biblioteca se reintenta, incluso con el modelo igual.
        var fallidos = r.Fallidos.ToList();
        // With no stamp, a different OID, a changed library fingerprint or library failures in the
        // stamp, the library is reapplied, even when the model is unchanged.
        var bibliotecaNueva = sello is null || sello.Base != oid || sello.HuellaBiblioteca != huellaBiblioteca
            || sello.Fallidos.Any(f => f.StartsWith("[biblioteca]", StringComparison.Ordinal) || f.StartsWith("[propio]", StringComparison.Ordinal));
        if (bibliotecaNueva)
            fallidos.AddRange(await PuestaAlDiaPostgres.AplicarBibliotecaAsync(cn, ct));

        // The attempt count carries over only for the same base and fingerprints. Any change
        // starts again at 1.
        var intentos = mismaBase ? sello!.Intentos + 1 : 1;
        // The stamp is written even when there are failures; with the attempt count, this is what
        // stops the retries after MaxIntentos.
        Grabar(empresa.Alias, new Sello(huella, huellaBiblioteca, oid, DateTime.Now,
            plan.Count, r.Aplicados, intentos, fallidos));

        if (fallidos.Count > 0)
            MyLogger.logger.Warning(
                "Estructura de {Alias} (Postgres): entraron {Aplicados} de {Total} cambios; no entraron (intento {Intento} de {Max}): {Fallidos}",
                empresa.Alias, r.Aplicados, plan.Count, intentos, MaxIntentos, string.Join(" | ", fallidos));

        // Null means there is nothing to report: an empty plan and a library already known to this
        // base.
        return plan.Count == 0 && !bibliotecaNueva ? null
            : $"{empresa.Alias}: {r.Aplicados} de {plan.Count} cambios aplicados"
              + (bibliotecaNueva ? ", biblioteca de objetos" : "")
              + (fallidos.Count > 0 ? $", {fallidos.Count} sin entrar" : "");
    }

    private static string Hash(string texto) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(texto)));

    /// <summary>
    /// Only letters and digits are kept from the alias. Aliases that differ only in other
    /// characters share a stamp file.
    /// </summary>
    private static string RutaSello(string alias) =>
        Path.Combine(PUBLIC_PATH, "estructura", $"{new string(alias.Where(char.IsLetterOrDigit).ToArray())}.postgres.json");

    private static Sello? Leer(string alias)
    {
        try
        {
            var p = RutaSello(alias);
            if (!File.Exists(p)) return null;
            // A missing or unreadable stamp counts as null, so the base gets a full pass.
            return JsonSerializer.Deserialize<Sello>(File.ReadAllText(p));
        }
        catch (Exception ex) { MyLogger.logger.Warning(ex, "Estructura: no se pudo leer el sello de Postgres de {Alias}", alias); return null; }
    }

    private static void Grabar(string alias, Sello sello)
    {
        try
        {
            var p = RutaSello(alias);
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            // A failed write is only logged. The next start repeats the work.
            File.WriteAllText(p, JsonSerializer.Serialize(sello, Json));
        }
        catch (Exception ex) { MyLogger.logger.Warning(ex, "Estructura: no se pudo grabar el sello de Postgres de {Alias}", alias); }
    }
}
