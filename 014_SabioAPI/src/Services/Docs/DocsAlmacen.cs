using System.Text.Json;
using Comunes;
using QuataTia.DTOs.Docs;

namespace SabioAPI.Services.Docs;

/// <summary>
/// Almacén de las entradas de la ayuda. Un archivo por entrada bajo
/// <c>public/docs-sabio/fuente/</c>: cada guardado deja respaldada la versión
/// anterior, y los archivos sin uso se limpian pasado el periodo de gracia.
/// </summary>
public sealed class DocsAlmacen
{
    /// <summary>Versiones que se guardan por entrada; las más viejas se borran.</summary>
    public const int VersionesGuardadas = 30;

    /// <summary>Tiempo que se respetan los archivos que todavía nadie referencia, por si van a usarse.</summary>
    public static readonly TimeSpan GraciaArchivos = TimeSpan.FromHours(1);

    /// <summary>
    /// Shared by reading and writing entries and case-insensitive on read, so files keep
    /// deserializing even if their property casing differs.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Serializes saves and deletes so a version backup, the file swap and the attachment cleanup
    /// never interleave with another writer.
    /// </summary>
    private readonly SemaphoreSlim _candado = new(1, 1);

    public async Task<List<DocsEntradaDTO>> TodasAsync(CancellationToken ct = default)
    {
        var lista = new List<DocsEntradaDTO>();
        // Damaged files are skipped rather than failing the whole listing.
        foreach (var archivo in Directory.EnumerateFiles(DocsRutas.Fuente, "*.json"))
        {
            if (await LeerArchivoAsync(archivo, ct) is { } entrada) { lista.Add(entrada); }
        }

        return lista;
    }

    public async Task<DocsEntradaDTO?> LeerAsync(string id, CancellationToken ct = default)
    {
        if (!DocsRutas.IdValido(id)) { return null; }
        var archivo = Path.Combine(DocsRutas.Fuente, $"{id}.json");
        return File.Exists(archivo) ? await LeerArchivoAsync(archivo, ct) : null;
    }

    public async Task GuardarAsync(DocsEntradaDTO entrada, CancellationToken ct = default)
    {
        if (!DocsRutas.IdValido(entrada.Id)) { throw new ArgumentException("Identificador de entrada inválido.", nameof(entrada)); }

        await _candado.WaitAsync(ct);
        try
        {
            var archivo = Path.Combine(DocsRutas.Fuente, $"{entrada.Id}.json");
            // The current file is copied to history before being replaced, so every overwrite is
            // recoverable.
            if (File.Exists(archivo)) { GuardarVersion(entrada.Id, archivo, "v"); }

            var temporal = archivo + ".tmp";
            await File.WriteAllTextAsync(temporal, JsonSerializer.Serialize(entrada, Json), ct);
            File.Move(temporal, archivo, overwrite: true); // el guardado es atómico: nunca un archivo a medio escribir

            // Al guardar pasa lo mismo que al borrar: pueden quedar archivos sin referencia.
            LimpiarArchivos();
        }
        finally { _candado.Release(); }
    }

    /// <summary>Borra la entrada dejando su versión final respaldada para poder recuperarla.</summary>
    public async Task<bool> BorrarAsync(string id, CancellationToken ct = default)
    {
        if (!DocsRutas.IdValido(id)) { return false; }

        await _candado.WaitAsync(ct);
        try
        {
            var archivo = Path.Combine(DocsRutas.Fuente, $"{id}.json");
            if (!File.Exists(archivo)) { return false; }

            // The backup is taken before the delete, so the final content stays in history tagged
            // "borrada".
            GuardarVersion(id, archivo, "borrada");
            File.Delete(archivo);
            LimpiarArchivos();
            return true;
        }
        finally { _candado.Release(); }
    }

    /// <summary>Guarda un archivo subido a una entrada y devuelve la ruta relativa con la que se enlaza.</summary>
    public async Task<string> GuardarArchivoAsync(string nombre, byte[] contenido, CancellationToken ct = default)
    {
        if (!DocsRutas.NombreArchivoValido(nombre)) { throw new ArgumentException("Nombre de archivo inválido.", nameof(nombre)); }

        // Writes outside the lock and overwrites an existing attachment of the same name; the
        // fresh write time shields it from cleanup for the grace hour.
        await File.WriteAllBytesAsync(Path.Combine(DocsRutas.Archivos, nombre), contenido, ct);
        return $"archivos/{nombre}";
    }

    private static void LimpiarArchivos()
    {
        // Lo que cada entrada todavía nombra es lo único que vale la pena conservar.
        var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var archivo in Directory.EnumerateFiles(DocsRutas.Fuente, "*.json"))
            {
                usados.UnionWith(DocsPrivado.Archivos(File.ReadAllText(archivo)));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MyLogger.logger.Warning(ex, "Docs: no se limpiaron los archivos sin uso");
            // Deleting with an incomplete used set could remove attachments that are still
            // referenced.
            return; // sin saber qué está en uso no se borra nada
        }

        // With a one-hour grace, a file written at 10:00 can only be removed by a cleanup running
        // after 11:00.
        var corte = DateTime.UtcNow - GraciaArchivos;
        foreach (var archivo in Directory.EnumerateFiles(DocsRutas.Archivos))
        {
            if (usados.Contains(Path.GetFileName(archivo)) || File.GetLastWriteTimeUtc(archivo) > corte)
            {
                continue;
            }

            try { File.Delete(archivo); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                MyLogger.logger.Warning(ex, "Docs: no se pudo borrar {Archivo}", archivo);
            }
        }
    }

    private static void GuardarVersion(string id, string archivo, string motivo)
    {
        var carpeta = Path.Combine(DocsRutas.Historial, id);
        Directory.CreateDirectory(carpeta);
        // Local time down to milliseconds, as in "20240105-093012-457-v.json"; two backups in the
        // same millisecond overwrite each other.
        File.Copy(archivo, Path.Combine(carpeta, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{motivo}.json"), overwrite: true);

        // Nombres ordenables: las últimas treinta son las nuevas.
        foreach (var vieja in Directory.GetFiles(carpeta, "*.json").OrderByDescending(f => f).Skip(VersionesGuardadas))
        {
            File.Delete(vieja);
        }
    }

    private static async Task<DocsEntradaDTO?> LeerArchivoAsync(string archivo, CancellationToken ct)
    {
        try
        {
            await using var stream = File.OpenRead(archivo);
            return await JsonSerializer.DeserializeAsync<DocsEntradaDTO>(stream, Json, ct);
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            MyLogger.logger.Warning(ex, "Docs: no se pudo leer {Archivo}", archivo);
            return null; // una entrada dañada no tapa las demás
        }
    }
}
