/*
 * Stores CRM data as plain files in one folder per tenant and kind. Data tied to a message detail
 * is named after the detail number. Data tied to provider message ids is named by the SHA1 hex of
 * each id, and one message may have several ids, each with its own copy. Small records are
 * serialized to JSON through Leer and Escribir: a missing or unreadable file reads as absent, and
 * all JSON writes go through one static lock. Pending media is handed out once, deleted as it is
 * taken, and the pending and id-index folders can be purged by age.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Comunes;
using QuataTia.DTOs.CRM;
using SabioAPI.Interfaces.CRM;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Lo que el CRM guarda en disco por tenant, al lado de la base: archivos de media, transcripciones,
/// citas/ediciones de WhatsApp (.CRM), aperturas, índices de ids de mensaje, media pendiente y
/// estados de entrega. Todo bajo PUBLIC_PATH/crm-media/{alias}, por número de detalle o por id.
/// </summary>
public class CrmMediaStorageService : ICrmMediaStorageService
{
    /// <summary>
    /// A single lock shared by every instance and tenant. It guards Escribir and the
    /// read-and-delete in TomarMediaPendiente, but not media, transcription or pending-media
    /// writes, nor plain reads.
    /// </summary>
    private static readonly object _candado = new();

    private static string Carpeta(string alias, string tipo)
    {
        // The alias is trimmed and lower-cased, so "Acme " and "acme" share one folder, and a null
        // alias maps to an empty segment. The folder is created on every call, so callers never
        // check that it exists.
        var dir = Path.Combine(FuncionesComunes.PUBLIC_PATH, "crm-media", (alias ?? "").Trim().ToLowerInvariant(), tipo);
        Directory.CreateDirectory(dir);
        return dir;
    }

    // Los ids de Meta/proveedor traen caracteres que no van en un nombre de archivo.
    private static string PorId(string alias, string tipo, string id)
        => Path.Combine(Carpeta(alias, tipo), Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(id))) + ".json");

    private static T? Leer<T>(string ruta)
    {
        // A missing file yields default. A parse or IO error is logged and also yields default, so
        // a corrupt file reads as if it were absent.
        try { return File.Exists(ruta) ? JsonSerializer.Deserialize<T>(File.ReadAllText(ruta)) : default; }
        catch (Exception ex) { MyLogger.logger.Warning(ex, "CRM: no se pudo leer {Ruta}", ruta); return default; }
    }

    private static void Escribir<T>(string ruta, T valor)
    {
        // Each write replaces the whole file under the lock, so two JSON writes never interleave.
        lock (_candado) File.WriteAllText(ruta, JsonSerializer.Serialize(valor));
    }

    /// <summary>
    /// A null list becomes empty, and blank ids and duplicates are dropped before any file is
    /// touched.
    /// </summary>
    private static IEnumerable<string> Ids(IEnumerable<string>? ids)
        => (ids ?? []).Where(i => !string.IsNullOrWhiteSpace(i)).Distinct();

    /// <summary>
    /// The pattern needs a dot after the number, so "12.*" finds "12.jpg" but not "123.jpg". If
    /// several files match, only the first is returned.
    /// </summary>
    private static string? RutaArchivo(string alias, int detalleNumero)
        => Directory.EnumerateFiles(Carpeta(alias, "archivos"), detalleNumero + ".*").FirstOrDefault();

    public async Task<string> GuardarArchivoAsync(string alias, int detalleNumero, byte[] data, string extension)
    {
        // The old file is deleted first, so replacing "12.jpg" with a PNG leaves only "12.png" for
        // RutaArchivo to find.
        var viejo = RutaArchivo(alias, detalleNumero);
        if (viejo != null) File.Delete(viejo);
        // A null extension becomes "bin", and a leading dot is dropped, so ".pdf" and "pdf" both
        // produce "12.pdf".
        var ruta = Path.Combine(Carpeta(alias, "archivos"), $"{detalleNumero}.{(extension ?? "bin").TrimStart('.')}");
        await File.WriteAllBytesAsync(ruta, data);
        return ruta;
    }

    public (Stream Stream, string ContentType, string NombreArchivo)? ObtenerArchivo(string alias, int detalleNumero)
    {
        // The content type comes from the file extension and falls back to
        // application/octet-stream. The caller receives an open stream and must dispose it.
        var ruta = RutaArchivo(alias, detalleNumero);
        if (ruta == null) return null;
        var nombre = Path.GetFileName(ruta);
        var tipo = new Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider()
            .TryGetContentType(nombre, out var ct) ? ct : "application/octet-stream";
        return (File.OpenRead(ruta), tipo, nombre);
    }

    /// <summary>Los bytes del archivo del detalle; null si no hay.</summary>
    public byte[]? LeerAdjunto(string alias, int detalleNumero)
        => RutaArchivo(alias, detalleNumero) is { } ruta ? File.ReadAllBytes(ruta) : null;

    /// <summary>El texto de un detalle guardado en disco: su transcripción o, si es de texto, el archivo.</summary>
    public string? LeerTextoMedia(string alias, int detalleNumero)
        => LeerTranscripcion(alias, detalleNumero)
           ?? (RutaArchivo(alias, detalleNumero) is { } ruta && Path.GetExtension(ruta).Equals(".txt", StringComparison.OrdinalIgnoreCase)
               ? File.ReadAllText(ruta) : null);

    /// <summary>El texto de búsqueda, saneado como se graba en Firebird, para que el LIKE lo encuentre.</summary>
    public static string SanitizarFirebird(string texto) => FirebirdIso88591Text.Sanear(texto);

    public bool ExisteArchivo(string alias, int detalleNumero) => RutaArchivo(alias, detalleNumero) != null;

    /// <summary>
    /// A null text is written as an empty file. LeerTranscripcion then returns "" rather than null,
    /// and LeerTextoMedia no longer falls back to a .txt attachment.
    /// </summary>
    public Task GuardarTranscripcionAsync(string alias, int detalleNumero, string texto)
        => File.WriteAllTextAsync(Path.Combine(Carpeta(alias, "transcripciones"), detalleNumero + ".txt"), texto ?? "");

    public string? LeerTranscripcion(string alias, int detalleNumero)
    {
        var ruta = Path.Combine(Carpeta(alias, "transcripciones"), detalleNumero + ".txt");
        return File.Exists(ruta) ? File.ReadAllText(ruta) : null;
    }

    private static string RutaCita(string alias, int detalleNumero) => Path.Combine(Carpeta(alias, "citas"), detalleNumero + ".CRM");

    /// <summary>Lo que llega nulo conserva lo ya guardado (el wamid se anota después del envío).</summary>
    public Task GuardarCitaWhatsAppAsync(string alias, int detalleNumero, string? wamid, string? replyTo, string? textoUtf8 = null)
    {
        // When nothing is stored and every argument is null, no file is created.
        var previo = Leer<CrmWhatsAppSidecar?>(RutaCita(alias, detalleNumero));
        if (previo == null && wamid == null && replyTo == null && textoUtf8 == null)
            return Task.CompletedTask;
        var p = previo ?? default;
        // Merge rule: a non-null argument overwrites and a null one keeps the stored value. A call
        // with only replyTo followed by a call with only wamid leaves both recorded.
        Escribir(RutaCita(alias, detalleNumero), p with
        {
            Wamid = wamid ?? p.Wamid,
            ReplyTo = replyTo ?? p.ReplyTo,
            TextoUtf8 = textoUtf8 ?? p.TextoUtf8
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Details without a sidecar are simply left out of the result.
    /// </summary>
    public Dictionary<int, CrmWhatsAppSidecar> LeerCitasWhatsApp(string alias, IEnumerable<int> detalles)
    {
        var res = new Dictionary<int, CrmWhatsAppSidecar>();
        foreach (var d in detalles.Distinct())
            if (Leer<CrmWhatsAppSidecar?>(RutaCita(alias, d)) is { } c)
                res[d] = c;
        return res;
    }

    public Task GuardarEdicionWhatsAppAsync(string alias, int detalleNumero, string? textoUtf8, string? textoAnterior, DateTime? editadoEn)
    {
        var p = Leer<CrmWhatsAppSidecar?>(RutaCita(alias, detalleNumero)) ?? default;
        // Unlike GuardarCitaWhatsAppAsync, TextoUtf8 and EditadoEn are always overwritten, even
        // with null. TextoAnterior is kept when none is given, and a file is always written.
        Escribir(RutaCita(alias, detalleNumero), p with { TextoUtf8 = textoUtf8, TextoAnterior = textoAnterior ?? p.TextoAnterior, EditadoEn = editadoEn });
        return Task.CompletedTask;
    }

    public Task GuardarAperturaAsync(string alias, int detalleNumero, CrmAperturaTicketDTO apertura)
    {
        // Writing an opening again for the same detail replaces the earlier one.
        Escribir(Path.Combine(Carpeta(alias, "aperturas"), detalleNumero + ".json"), apertura);
        return Task.CompletedTask;
    }

    public Dictionary<int, CrmAperturaTicketDTO> LeerAperturas(string alias, IEnumerable<int> detalles)
    {
        var res = new Dictionary<int, CrmAperturaTicketDTO>();
        foreach (var d in detalles.Distinct())
            if (Leer<CrmAperturaTicketDTO>(Path.Combine(Carpeta(alias, "aperturas"), d + ".json")) is { } a)
            {
                a.Detalle = d; // no viaja en el JSON
                res[d] = a;
            }
        return res;
    }

    public void RegistrarIdsMensaje(string alias, int detalleNumero, params string[] ids)
    {
        // Each id gets its own index file holding the detail number. Any id of the message then
        // resolves to the same detail, and a later registration of an id overwrites the earlier
        // one.
        foreach (var id in Ids(ids))
            Escribir(PorId(alias, "ids", id), detalleNumero);
    }

    public int? BuscarDetallePorIdMensaje(string alias, params string[] ids)
    {
        // Ids are tried in the order given, and the first one with an index file decides the
        // result.
        foreach (var id in Ids(ids))
            if (Leer<int?>(PorId(alias, "ids", id)) is int d)
                return d;
        return null;
    }

    public async Task GuardarMediaPendienteAsync(string alias, string idMensaje, byte[] data, string extension, string tipomedia, string? nombreArchivo = null)
    {
        // A blank id stores nothing. This write goes straight to disk without the shared lock.
        if (string.IsNullOrWhiteSpace(idMensaje)) return;
        await File.WriteAllTextAsync(PorId(alias, "pendientes", idMensaje),
            JsonSerializer.Serialize(new MediaPendienteCrm(data, extension, tipomedia, nombreArchivo)));
    }

    /// <summary>La media pendiente se toma una sola vez: se borra al leerla.</summary>
    public MediaPendienteCrm? TomarMediaPendiente(string alias, params string[] ids)
    {
        foreach (var id in Ids(ids))
        {
            var ruta = PorId(alias, "pendientes", id);
            // Reading and deleting happen under the lock, so two concurrent callers cannot both
            // take the same media. The first id that has a pending file wins.
            lock (_candado)
            {
                var media = Leer<MediaPendienteCrm>(ruta);
                if (media == null) continue;
                File.Delete(ruta);
                return media;
            }
        }
        return null;
    }

    private static void Purgar(string alias, string tipo, TimeSpan antiguedad)
    {
        // Files whose last write time is older than now minus the given age are deleted. An
        // IOException on one file skips it and leaves it for the next purge.
        var limite = DateTime.UtcNow - antiguedad;
        foreach (var f in Directory.EnumerateFiles(Carpeta(alias, tipo)))
            if (File.GetLastWriteTimeUtc(f) < limite)
                try { File.Delete(f); } catch (IOException) { }
    }

    /// <summary>
    /// This class purges only the pending-media and id-index folders.
    /// </summary>
    public void PurgarMediaPendiente(string alias, TimeSpan antiguedad) => Purgar(alias, "pendientes", antiguedad);

    public void PurgarIndices(string alias, TimeSpan antiguedad) => Purgar(alias, "ids", antiguedad);

    /// <summary>Lo nulo conserva lo guardado; se guarda bajo cada id del mensaje.</summary>
    public EstadoMensajeCrm GuardarEstadoMensaje(string alias, IReadOnlyCollection<string> ids, string estado, string error, string reaccion)
    {
        // The previous state is whichever stored state LeerEstadosMensajes returns first among the
        // message's ids.
        var previo = LeerEstadosMensajes(alias, ids).Values.FirstOrDefault();
        // Null keeps the previous value, but an empty string overwrites it. With estado "read",
        // error null and a stored error "x", the result is ("read", "x", stored reaction).
        var nuevo = new EstadoMensajeCrm(estado ?? previo?.Estado, error ?? previo?.Error, reaccion ?? previo?.Reaccion);
        // The merged state is written under every id, so a later lookup by any one of them finds
        // it.
        foreach (var id in Ids(ids))
            Escribir(PorId(alias, "estados", id), nuevo);
        return nuevo;
    }

    public Dictionary<string, EstadoMensajeCrm> LeerEstadosMensajes(string alias, IEnumerable<string> ids)
    {
        var res = new Dictionary<string, EstadoMensajeCrm>();
        // Ids with no stored state are omitted from the dictionary.
        foreach (var id in Ids(ids))
            if (Leer<EstadoMensajeCrm>(PorId(alias, "estados", id)) is { } e)
                res[id] = e;
        return res;
    }
}
