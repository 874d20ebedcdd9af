using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Comunes;
using FirebirdSql.Data.FirebirdClient;
using SabioAPI.Services.Consola.Estructura;
using SabioAPI.Services.Consola.Estructura.Modelo;
using QuataTia.DTOs.Consola.Estructura;

namespace SabioAPI.Services.PuestaAlDia;

/// <summary>
/// Pone al día la estructura de una base.
/// Compara el modelo con la base, aplica lo que falta por pasadas
/// y agrega las recompilaciones que eso pide.
/// </summary>
public sealed class EstructuraAutomatica {
    private sealed record Sello(
        string Huella,
        string Base,
        System.DateTime? Creada,
        long? Transaccion,
        System.DateTime Fecha,
        int Cambios,
        int Aplicados,
        int Intentos,
        List<string> Fallidos);

    /// <summary>
    /// The indented output only affects the readability of the record files; reading does not
    /// depend on it.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly SchemaModelLoader _modelo;
    private readonly SchemaPathResolver _rutaModelo;
    private readonly IConnectionPoolConfiguration _pool;
    private readonly object _gate = new();
    private (string Ruta, System.DateTime Fecha, string Huella)? _huella;

    public EstructuraAutomatica(SchemaModelLoader modelo, SchemaPathResolver rutaModelo, IConnectionPoolConfiguration pool) {
        _modelo = modelo;
        _rutaModelo = rutaModelo;
        _pool = pool;
    }

    /// <summary>Versión del criterio: va al final de la huella.</summary>
    private const int Criterio = 3;

    /// <summary>Pasadas máximas por base y por huella: sale de un fallo repetido y avisa.</summary>
    private const int MaxIntentos = 3;

    /// <summary>Devuelve el resumen de la puesta al día, o nulo si no hay modelo, si ya se hizo o si no hay cambios.</summary>
    public async Task<string?> PonerAlDiaAsync(SabioAPI.GlobalUsings.EmpresaConfig empresa, CancellationToken ct) {
        string? huella = Huella();
        if (huella is null) return null;

        string cadena = _pool.GenerarConnectionStringConPooling(empresa.User, empresa.Pass, empresa.Database, empresa.Server, empresa.Port);
        // The record is keyed by alias, so server and database are stored too. Pointing an alias
        // at another database does not count as the same base, and the attempt counter restarts.
        string clave = $"{empresa.Server}:{empresa.Database}";

        // Identidad de la base: fecha de creación y transacción siguiente.
        var (creada, transaccion) = await IdentidadAsync(cadena, empresa.Alias, ct);

        // La misma huella, la misma base, sin restauración: no se repite lo ya hecho. Lo que no
        // entró se reintenta hasta MaxIntentos.
        Sello? sello = Leer(empresa.Alias);
        bool mismaBase = sello is not null
                         && sello.Huella == huella
                         && sello.Base == clave
                         && !Restaurada(sello, creada, transaccion);
        if (mismaBase) {
            // With the same fingerprint and database, work is redone only while failed changes
            // remain and fewer than MaxIntentos passes were made. With three failed passes this
            // returns null until the model file or Criterio changes.
            if (sello!.Fallidos.Count == 0 || sello.Intentos >= MaxIntentos) return null;
        }

        var origen = _modelo.Cargar();
        DbSchemaModel destino = await LiveSchemaReader.LeerCadenaAsync(cadena, empresa.Alias, ct);

        // Lo que falta, más las recompilaciones que pide; se aplica por pasadas.
        var items = SchemaDiffEngine.Comparar(origen, destino, ct)
                                    .Select(e => e.Item).Where(i => i is not null).Select(i => i!).ToList();
        // Starting fresh happens when there is no record or the stored fingerprint ends in a
        // different Criterio suffix. Raising Criterio therefore gets Recompilaciones run in that
        // mode once on every database, even with an unchanged model.
        bool estrenar = sello is null || !sello.Huella.EndsWith($":{Criterio}", System.StringComparison.Ordinal);
        items.AddRange(SchemaDiffEngine.Recompilaciones(destino, items, estrenar).ToList());
        var resultado = items.Count == 0
            ? new SchemaScriptExecutor.ResultadoPasadas(0, [])
            : await SchemaScriptExecutor.AplicarConPasadasAsync(cadena, empresa.Alias, items, null, ct);

        // Con la misma huella y la misma base el conteo de intentos sube; si no, empieza en uno.
        int intento = mismaBase ? sello!.Intentos + 1 : 1;
        // The record is written even when nothing was pending, so the next call with an unchanged
        // model stops early. A different fingerprint or base restarts the counter at 1.
        Grabar(empresa.Alias, new Sello(huella, clave, creada, transaccion, System.DateTime.Now, items.Count, resultado.Aplicados, intento, resultado.Fallidos.ToList()));
        if (resultado.Fallidos.Count > 0) {
            MyLogger.logger.Warning(
                "Estructura de {Alias}: entraron {Aplicados} de {Total} cambios; no entraron (intento {Intento} de {Max}): {Fallidos}",
                empresa.Alias, resultado.Aplicados, items.Count, intento, MaxIntentos, string.Join(" | ", resultado.Fallidos));
        }

        // No changes yields null, even though the record was just updated.
        return items.Count == 0
            ? null
            : $"{empresa.Alias}: {resultado.Aplicados} de {items.Count} cambios aplicados" + (resultado.Fallidos.Count > 0 ? $", {resultado.Fallidos.Count} sin entrar" : "");
    }

    /// <summary>La base fue restaurada o regenerada: la fecha de creación o la transacción no coinciden con el sello.</summary>
    private static bool Restaurada(Sello sello, System.DateTime? creada, long? transaccion)
        => (creada is not null && sello.Creada is not null && creada != sello.Creada)
           || (transaccion is not null && sello.Transaccion is not null && transaccion < sello.Transaccion);

    /// <summary>Fecha de creación y transacción siguiente de la base; nulo si no se puede leer.</summary>
    private static async Task<(System.DateTime? Creada, long? Transaccion)> IdentidadAsync(string cadena, string alias, CancellationToken ct) {
        try {
            await using var conexion = new FbConnection(cadena);
            await conexion.OpenAsync(ct);
            var info = new FbDatabaseInfo(conexion);
            var creada = await info.GetCreationDateAsync(ct);
            var transaccion = await info.GetNextTransactionAsync(ct);
            return (creada, transaccion);
        } catch (System.Exception ex) when (ex is not System.OperationCanceledException || !ct.IsCancellationRequested) {
            MyLogger.logger.Warning(ex, "Estructura: no se pudo leer la identidad de la base de {Alias}", alias);
            return (null, null);
        }
    }

    /// <summary>Huella del modelo y del criterio; nulo si no hay modelo. Se recalcula solo si cambia el archivo.</summary>
    private string? Huella() {
        string? ruta = _rutaModelo.Resolver();
        if (ruta is null) return null;
        var fecha = System.IO.File.GetLastWriteTimeUtc(ruta);
        lock (_gate) {
            // The cached hash is reused only for the same path and last write time, so an edit to
            // the model file forces a rehash. The lock keeps concurrent callers from hashing and
            // overwriting the cache at once.
            if (_huella is { } g && g.Ruta == ruta && g.Fecha == fecha) return g.Huella;
            using var stream = System.IO.File.OpenRead(ruta);
            // The result has the form "<64 hex chars>:3". The suffix after the last colon is what
            // the fresh-start check compares.
            string huella = $"{System.Convert.ToHexString(SHA256.HashData(stream))}:{Criterio}";
            _huella = (ruta, fecha, huella);
            return huella;
        }
    }

    /// <summary>
    /// Only letters and digits of the alias survive. "Emp-1" and "Emp1" share one record file, and
    /// an alias with neither becomes ".json".
    /// </summary>
    private static string RutaSello(string alias)
        => System.IO.Path.Combine(FuncionesComunes.PUBLIC_PATH, "estructura", new string(alias.Where(System.Char.IsLetterOrDigit).ToArray()) + ".json");

    private static Sello? Leer(string alias) {
        try {
            string ruta = RutaSello(alias);
            // An unreadable or malformed record counts as missing, so the database is treated as
            // seen for the first time and the comparison runs in full.
            return System.IO.File.Exists(ruta) ? JsonSerializer.Deserialize<Sello>(System.IO.File.ReadAllText(ruta)) : null;
        } catch (System.Exception ex) {
            MyLogger.logger.Warning(ex, "Estructura: no se pudo leer el sello de {Alias}", alias);
            return null;
        }
    }

    private static void Grabar(string alias, Sello sello) {
        try {
            string ruta = RutaSello(alias);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(ruta)!);
            // A failed write is only logged. The next call finds the old record or none and
            // repeats the comparison.
            System.IO.File.WriteAllText(ruta, JsonSerializer.Serialize(sello, Json));
        } catch (System.Exception ex) {
            MyLogger.logger.Warning(ex, "Estructura: no se pudo grabar el sello de {Alias}", alias);
        }
    }
}
