using System.IO;
using System.Text.Json;
using Comunes;
using Microsoft.Extensions.Caching.Memory;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Store de las propuestas que una tool deja para que las renderice el front, por la llave que trae
/// la propuesta.
///
/// <para>
/// Vive en memoria con un tope de 14 días; los tipos de <see cref="EnDisco"/> se copian además a disco
/// para que el reinicio no se los lleve.
/// </para>
/// </summary>
public sealed class RalbeTiaPropuestaStore
{
    /// <summary>
    /// Both the cache entries and the files on disk expire after 14 days. Leer and PurgarCarpeta
    /// measure a file's age by its last write time, so rewriting a file restarts its clock.
    /// </summary>
    private static readonly TimeSpan Vigencia = TimeSpan.FromDays(14);

    /// <summary>
    /// Cada cuánto pasa a borrar lo vencido. <c>GetLastWriteTimeUtc</c> es la edad, no hay reloj por
    /// archivo que llevar.
    /// </summary>
    private static readonly TimeSpan CadaCuantoPurgar = TimeSpan.FromHours(6);

    // la purga recorre el disco entero; por cada guardado sería absurdo.
    private readonly object _puerta = new();
    /// <summary>
    /// MinValue makes the first call to PurgarSiToca purge straight away. After that the purge runs
    /// at most once every six hours per instance.
    /// </summary>
    private DateTime _ultimaPurga = DateTime.MinValue;

    private readonly IMemoryCache _cache;

    public RalbeTiaPropuestaStore(IMemoryCache cache) => _cache = cache;

    /// <summary>
    /// Guarda la propuesta y devuelve la llave con que se la pide después. <paramref name="idExistente"/>
    /// cuando se reemite la propuesta con una llave que ya tiene: la conserva.
    /// </summary>
    public string Guardar(string alias, string usuario, string tipo, object propuesta,
        string? idExistente = null)
    {
        // A new key is the first 12 hex characters of a dashless Guid, for example "3f2a9c0b71de".
        // A key that is passed in is trimmed, so " ab12 " and "ab12" name the same proposal.
        var id = string.IsNullOrWhiteSpace(idExistente)
            ? Guid.NewGuid().ToString("N")[..12]
            : idExistente.Trim();
        // Every entry is cached with Size = 1. This lets a cache with a SizeLimit count each
        // proposal, pointer and list as one unit.
        _cache.Set(Key(alias, usuario, tipo, id), propuesta, Opciones());

        // la última llave de este usuario y tipo.
        _cache.Set(UltimaKey(alias, usuario, tipo), id, Opciones());
        // Any repeat of the id is removed before it is added again. A reissued key therefore moves
        // to the newest position instead of appearing twice.
        AnotarReciente(alias, usuario, tipo, id);

        if (EnDisco(tipo))
        {
            // If serialization throws, the exception reaches the caller after the cache has
            // already been updated. Failures in Escribir itself are swallowed, so a proposal can
            // exist in memory without a file.
            Escribir(Archivo(alias, usuario, tipo, id), JsonSerializer.Serialize(propuesta, UsuariosIAPreviaStore.JsonOpts));
            // The last-key file holds the bare id as text. UltimaId also strips quotes when it
            // reads it back.
            Escribir(ArchivoUltima(alias, usuario, tipo), id);
            PurgarSiToca();
        }
        return id;
    }

    /// <summary>Los tipos que van a disco. El resto queda en memoria y se va con el reinicio.</summary>
    private static bool EnDisco(string tipo) =>
        AgentPropuestaTipos.EsCanvas(tipo)
        || string.Equals(tipo, "evento", StringComparison.Ordinal)
        || string.Equals(tipo, "carga_factura", StringComparison.Ordinal)
        || string.Equals(tipo, "mail", StringComparison.Ordinal)
        || string.Equals(tipo, "ticket", StringComparison.Ordinal);

    /// <summary>
    /// Recupera una propuesta por su llave; null cuando ya no está —vencida, o el reinicio del API se la
    /// llevó—.
    /// </summary>
    public T? Recuperar<T>(string alias, string usuario, string tipo, string id) where T : class
    {
        if (string.IsNullOrWhiteSpace(id))
            return null;
        if (_cache.Get<T>(Key(alias, usuario, tipo, id)) is { } hit)
            return hit;

        // el reinicio se la llevó del caché pero el disco la tiene: se rehidrata.
        if (!EnDisco(tipo))
            return null;
        // The older flat-file layout is checked only for the "usuarios" type, and only when the
        // file under the per-user folder is missing.
        var txt = Leer(Archivo(alias, usuario, tipo, id)) ?? LeerLegado(alias, usuario, tipo, id);
        if (txt is null)
            return null;
        try
        {
            // Malformed JSON returns null instead of throwing. A document that deserializes to
            // null is not cached, so the next call reads the disk again.
            var doc = JsonSerializer.Deserialize<T>(txt, UsuariosIAPreviaStore.JsonOpts);
            if (doc is not null)
                _cache.Set(Key(alias, usuario, tipo, id), doc, Opciones());
            return doc;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Las llaves guardadas dentro de la <paramref name="ventana"/>, de la más nueva a la más vieja.</summary>
    public IReadOnlyList<string> Recientes(string alias, string usuario, string tipo, TimeSpan ventana)
    {
        // The window is measured against the time each id was recorded. A window of zero or less
        // returns only entries stamped at or after the current moment.
        var desde = DateTime.UtcNow - ventana;
        // The same list object is mutated in place by AnotarReciente, so reads take the same lock.
        lock (_puerta)
        {
            var lista = _cache.Get<List<(string Id, DateTime Cuando)>>(RecientesKey(alias, usuario, tipo))
                        ?? new List<(string Id, DateTime Cuando)>();
            return lista
                .Where(x => x.Cuando >= desde)
                .OrderByDescending(x => x.Cuando)
                .Select(x => x.Id)
                .ToList();
        }
    }

    /// <summary>
    /// The list is capped at 50 entries per alias, user and type. When it overflows, the oldest
    /// entries at the front are dropped.
    /// </summary>
    private void AnotarReciente(string alias, string usuario, string tipo, string id)
    {
        lock (_puerta)
        {
            var lista = _cache.Get<List<(string Id, DateTime Cuando)>>(RecientesKey(alias, usuario, tipo))
                        ?? new List<(string Id, DateTime Cuando)>();
            lista.RemoveAll(x => x.Id == id);
            lista.Add((id, DateTime.UtcNow));
            if (lista.Count > 50)
                lista.RemoveRange(0, lista.Count - 50);
            _cache.Set(RecientesKey(alias, usuario, tipo), lista, Opciones());
        }
    }

    /// <summary>La última llave guardada para este usuario y tipo; null si no hay.</summary>
    public string? UltimaId(string alias, string usuario, string tipo)
    {
        // Blank alias or user returns null before any cache or disk lookup. Guardar has no such
        // check.
        if (string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(usuario))
            return null;
        var enCache = _cache.Get<string>(UltimaKey(alias, usuario, tipo));
        if (!string.IsNullOrWhiteSpace(enCache))
            return enCache;
        if (!EnDisco(tipo))
            return null;
        var id = (Leer(ArchivoUltima(alias, usuario, tipo)) ?? LeerUltimaLegado(alias, usuario, tipo))
            ?.Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(id))
            return null;
        _cache.Set(UltimaKey(alias, usuario, tipo), id, Opciones());
        return id;
    }

    /// <summary>Anota en qué demo (y conversación) quedó puesta una propuesta.</summary>
    public void AnotarEnDemo(string alias, string usuario, string tipo, string id, string demo,
        string? conversacion = null)
    {
        if (string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(usuario)
            || string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(demo))
            return;
        // The text is stored as "demo\nconversacion". A missing conversation leaves an empty
        // second line, and LeerEnDemo splits on the first newline only.
        var contenido = demo.Trim() + "\n" + (conversacion ?? "").Trim();
        _cache.Set(EnDemoKey(alias, usuario, tipo, id), contenido, Opciones());
        if (EnDisco(tipo))
        {
            Escribir(ArchivoEnDemo(alias, usuario, tipo, id), contenido);
            PurgarSiToca();
        }
    }

    public string? DemoDe(string alias, string usuario, string tipo, string id) =>
        LeerEnDemo(alias, usuario, tipo, id)?.Demo;

    public string? ConversacionEnDemo(string alias, string usuario, string tipo, string id) =>
        LeerEnDemo(alias, usuario, tipo, id)?.Conversacion;

    /// <summary>Anota el turno en que se armó la propuesta.</summary>
    public void AnotarTurno(string alias, string usuario, string tipo, string id, string turnId)
    {
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(turnId))
            return;
        // The turn is kept only in memory and never written to disk. After a restart
        // ArmadaEnEsteTurno returns false for every earlier proposal.
        _cache.Set(TurnoKey(alias, usuario, tipo, id), turnId, Opciones());
    }

    /// <summary>
    /// Matching is exact and case-sensitive. A blank id or turn always gives false.
    /// </summary>
    public bool ArmadaEnEsteTurno(string alias, string usuario, string tipo, string id, string turnId) =>
        !string.IsNullOrWhiteSpace(id)
        && !string.IsNullOrWhiteSpace(turnId)
        && string.Equals(_cache.Get<string>(TurnoKey(alias, usuario, tipo, id)), turnId, StringComparison.Ordinal);

    private (string Demo, string Conversacion)? LeerEnDemo(string alias, string usuario, string tipo, string id)
    {
        if (string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(usuario) || string.IsNullOrWhiteSpace(id))
            return null;
        var txt = _cache.Get<string>(EnDemoKey(alias, usuario, tipo, id));
        if (string.IsNullOrWhiteSpace(txt) && EnDisco(tipo))
        {
            txt = Leer(ArchivoEnDemo(alias, usuario, tipo, id));
            if (!string.IsNullOrWhiteSpace(txt))
                _cache.Set(EnDemoKey(alias, usuario, tipo, id), txt, Opciones());
        }
        if (string.IsNullOrWhiteSpace(txt))
            return null;
        // Only the first newline separates the two fields. Any later newlines stay inside the
        // conversation.
        var partes = txt.Split('\n', 2);
        var demo = partes[0].Trim();
        // A blank demo line counts as no record, even when a conversation follows it.
        if (demo.Length == 0)
            return null;
        return (demo, partes.Length > 1 ? partes[1].Trim() : "");
    }

    private void PurgarSiToca()
    {
        lock (_puerta)
        {
            // The timestamp is updated inside the lock, but the walk itself runs outside it. Two
            // threads therefore cannot both start a purge within the same six-hour window.
            if (DateTime.UtcNow - _ultimaPurga < CadaCuantoPurgar)
                return;
            _ultimaPurga = DateTime.UtcNow;
        }
        // The purge runs on the thread that saved, so that save pays for walking the whole tree.
        PurgarCarpeta(Raiz(), Vigencia);
    }

    /// <summary>Borra los archivos más viejos que <paramref name="vigencia"/> y las carpetas que quedan vacías.</summary>
    internal static void PurgarCarpeta(string raiz, TimeSpan vigencia)
    {
        try
        {
            if (!Directory.Exists(raiz))
                return;
            foreach (var archivo in Directory.EnumerateFiles(raiz, "*", SearchOption.AllDirectories))
            {
                // Errors on individual files are ignored so that one locked file does not stop the
                // rest of the purge.
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(archivo) > vigencia)
                {
                    try { File.Delete(archivo); } catch { }
                }
            }
            // Longer paths are deleted first so that child folders go before their parents. A
            // parent emptied in this pass can then be removed in the same pass.
            foreach (var carpeta in Directory.EnumerateDirectories(raiz, "*", SearchOption.AllDirectories)
                         .OrderByDescending(d => d.Length))
            {
                try
                {
                    if (!Directory.EnumerateFileSystemEntries(carpeta).Any())
                        Directory.Delete(carpeta);
                }
                catch { }
            }
        }
        catch { }
    }

    private static MemoryCacheEntryOptions Opciones() => new()
    {
        AbsoluteExpirationRelativeToNow = Vigencia,
        Size = 1,
    };

    private static string? Leer(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            // An expired file is deleted as soon as it is read, without waiting for the periodic
            // purge.
            if (DateTime.UtcNow - File.GetLastWriteTimeUtc(path) > Vigencia)
            {
                File.Delete(path);
                return null;
            }
            return File.ReadAllText(path);
        }
        catch { return null; }
    }

    /// <summary>
    /// All I/O errors are swallowed, so a failed write leaves only the in-memory copy.
    /// </summary>
    private static void Escribir(string path, string contenido)
    {
        try
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(path, contenido);
        }
        catch { }
    }

    private static string? LeerLegado(string alias, string usuario, string tipo, string id)
    {
        if (!string.Equals(tipo, "usuarios", StringComparison.Ordinal))
            return null;
        return Leer(Path.Combine(UsuariosIAPreviaStore.CarpetaDisco(),
            "prop-" + UsuariosIAPreviaStore.Seguro(alias) + "-" + UsuariosIAPreviaStore.Seguro(usuario)
            + "-" + UsuariosIAPreviaStore.Seguro(id) + ".json"));
    }

    private static string? LeerUltimaLegado(string alias, string usuario, string tipo)
    {
        if (!string.Equals(tipo, "usuarios", StringComparison.Ordinal))
            return null;
        return Leer(Path.Combine(UsuariosIAPreviaStore.CarpetaDisco(),
            "ultima-" + UsuariosIAPreviaStore.Seguro(alias) + "-" + UsuariosIAPreviaStore.Seguro(usuario) + ".json"));
    }

    private static string Raiz() =>
        Path.Combine(FuncionesComunes.PUBLIC_PATH, "ralbetia", "propuestas");

    private static string Carpeta(string alias, string usuario) =>
        Path.Combine(Raiz(), UsuariosIAPreviaStore.Seguro(alias), UsuariosIAPreviaStore.Seguro(usuario));

    /// <summary>
    /// Every path segment passes through Seguro, including the type and id taken from callers.
    /// </summary>
    private static string Archivo(string alias, string usuario, string tipo, string id) =>
        Path.Combine(Carpeta(alias, usuario),
            UsuariosIAPreviaStore.Seguro(tipo) + "-" + UsuariosIAPreviaStore.Seguro(id) + ".json");

    private static string ArchivoUltima(string alias, string usuario, string tipo) =>
        Path.Combine(Carpeta(alias, usuario), "ultima-" + UsuariosIAPreviaStore.Seguro(tipo) + ".txt");

    private static string ArchivoEnDemo(string alias, string usuario, string tipo, string id) =>
        Path.Combine(Carpeta(alias, usuario),
            "demo-" + UsuariosIAPreviaStore.Seguro(tipo) + "-" + UsuariosIAPreviaStore.Seguro(id) + ".txt");

    private static string TurnoKey(string alias, string usuario, string tipo, string id) =>
        $"ralbetia:propuesta-turno:{alias}:{usuario}:{tipo}:{id}";

    private static string EnDemoKey(string alias, string usuario, string tipo, string id) =>
        $"ralbetia:propuesta-en-demo:{alias}:{usuario}:{tipo}:{id}";

    private static string Key(string alias, string usuario, string tipo, string id) =>
        $"ralbetia:propuesta:{alias}:{usuario}:{tipo}:{id}";

    private static string UltimaKey(string alias, string usuario, string tipo) =>
        $"ralbetia:propuesta-ultima:{alias}:{usuario}:{tipo}";

    private static string RecientesKey(string alias, string usuario, string tipo) =>
        $"ralbetia:propuesta-recientes:{alias}:{usuario}:{tipo}";
}
