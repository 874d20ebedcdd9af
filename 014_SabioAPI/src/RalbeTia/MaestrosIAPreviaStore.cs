/*
 * Keeps a draft of proposed master-data rows for each alias and user, holding it in IMemoryCache
 * and mirroring every write to a camelCase JSON file so the draft survives process restarts for up
 * to fourteen days. Every operation reads through Cargar, which tries the cache, then the file,
 * then creates an empty Sesion. Changes go through Guardar, which writes both the cache and the
 * file. All read-modify-write sequences run under the single _puerta lock. Revision grows on
 * content changes, and TurnId stamps tie rows to the turn that last built or changed them, which
 * PuedeAplicar checks. After MarcarAplicado, the next Upsert starts a new draft.
 */
using System.Text.Json;
using Comunes;
using Microsoft.Extensions.Caching.Memory;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Borrador server-side de propuestas de maestros, por alias y usuario, guardado en memoria y en disco.
/// </summary>
public sealed class MaestrosIAPreviaStore(IMemoryCache cache)
{
    private readonly IMemoryCache _cache = cache;
    /// <summary>
    /// One lock for the whole store; Cargar and Guardar take it again while it is already held,
    /// which works because C# lock (Monitor) is reentrant.
    /// </summary>
    private readonly object _puerta = new();
    /// <summary>
    /// Used both as the absolute cache expiry and as the maximum age of the file on disk.
    /// </summary>
    private static readonly TimeSpan Vigencia = TimeSpan.FromDays(14);

    /// <summary>
    /// Shared by the disk files and by Empaquetar/Desempaquetar, so stored payloads and session
    /// files use the same camelCase names.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>Un renglón propuesto. Si se reemplaza con la misma <see cref="Huella"/>, conserva
    /// su <see cref="TurnId"/>.</summary>
    public sealed class Item
    {
        /// <summary>
        /// Tipo together with Destino identifies a row, compared ignoring case, in Upsert and
        /// AnotarResultado.
        /// </summary>
        public string Tipo { get; set; } = "";
        public string Destino { get; set; } = "";
        public string Accion { get; set; } = "";
        /// <summary>
        /// Compared ordinally in Upsert; an equal value keeps the earlier row's TurnId.
        /// </summary>
        public string Huella { get; set; } = "";
        /// <summary>
        /// PuedeAplicar compares this with the current sesion.TurnId.
        /// </summary>
        public string TurnId { get; set; } = "";
        public string Titulo { get; set; } = "";
        public string Resumen { get; set; } = "";
        /// <summary>
        /// El renglón ya se aplicó.
        /// </summary>
        public bool Hecho { get; set; }
        /// <summary>
        /// A non-blank Error on a row that is not Hecho shows as "error" in Texto.
        /// </summary>
        public string? Error { get; set; }
        public List<string> Advertencias { get; set; } = [];
        public List<string> Detalles { get; set; } = [];
        /// <summary>DTO serializado con <see cref="Empaquetar{T}"/>.</summary>
        public string PayloadJson { get; set; } = "";
    }

    /// <summary>
    /// The unit that is cached and serialized whole to one file per alias and user.
    /// </summary>
    public sealed class Sesion
    {
        public string? PropuestaId { get; set; }
        public string? AliasClaims { get; set; }
        public string? AliasDatos { get; set; }
        public int Revision { get; set; }
        /// <summary>
        /// Once true, the next Upsert empties the draft and clears PropuestaId; Revision keeps
        /// counting.
        /// </summary>
        public bool Aplicado { get; set; }
        public List<Item> Items { get; set; } = [];
    }

    public void Upsert(MaestroWriteSesion sesion, string alias, Item item)
    {
        lock (_puerta)
            UpsertBajoLlave(sesion, alias, item);
    }

    private void UpsertBajoLlave(MaestroWriteSesion sesion, string alias, Item item)
    {
        // Cargar returns the cached instance itself, so the edits below change the cached draft in
        // place before Guardar writes it.
        var s = Cargar(sesion, alias);
        // A draft that was already applied is not extended; this Upsert starts a fresh one, and
        // AsegurarPropuestaId will then generate a new id.
        if (s.Aplicado)
        {
            s.Items.Clear();
            s.Aplicado = false;
            s.PropuestaId = null;
        }
        // For example, Tipo "Cliente" with Destino "ACME" replaces an existing row
        // "cliente"/"acme".
        var existente = s.Items.FirstOrDefault(i =>
            string.Equals(i.Tipo, item.Tipo, StringComparison.OrdinalIgnoreCase)
            && string.Equals(i.Destino, item.Destino, StringComparison.OrdinalIgnoreCase));
        if (existente is not null)
        {
            // If the content fingerprint is unchanged, the old TurnId is kept, so proposing the
            // same row again does not block PuedeAplicar. A different Huella keeps the incoming
            // item's TurnId.
            if (string.Equals(existente.Huella, item.Huella, StringComparison.Ordinal))
                item.TurnId = existente.TurnId;
            // Removing and adding again moves the replaced row to the end of the list.
            s.Items.Remove(existente);
        }
        s.Items.Add(item);
        s.Revision++;
        Guardar(sesion, alias, s);
    }

    /// <summary>
    /// Extrae del borrador los renglones que menciona la pista y devuelve sus títulos. La pista
    /// se compara con cada destino y cada título sin mirar mayúsculas.
    /// </summary>
    public List<string> Sacar(MaestroWriteSesion sesion, string alias, IEnumerable<string> pistas)
    {
        lock (_puerta)
            return SacarBajoLlave(sesion, alias, pistas);
    }

    private List<string> SacarBajoLlave(MaestroWriteSesion sesion, string alias, IEnumerable<string> pistas)
    {
        var s = Cargar(sesion, alias);
        var retirados = new List<string>();
        // Null or blank clues are skipped; the others are trimmed before matching.
        foreach (var pista in pistas.Select(p => (p ?? "").Trim()).Where(p => p.Length > 0))
        {
            // Matching is by substring, so a short clue can remove several rows. For example,
            // "cli" matches Destino "Clientes" and Titulo "Cliente nuevo". ToList is needed
            // because rows are removed from s.Items during the loop.
            var coincidentes = s.Items
                .Where(i => i.Destino.Contains(pista, StringComparison.OrdinalIgnoreCase)
                    || i.Titulo.Contains(pista, StringComparison.OrdinalIgnoreCase))
                .ToList();
            foreach (var item in coincidentes)
            {
                s.Items.Remove(item);
                retirados.Add(item.Titulo);
            }
        }
        // If nothing matched, the draft is neither saved nor given a new revision.
        if (retirados.Count > 0)
        {
            s.Revision++;
            Guardar(sesion, alias, s);
        }
        return retirados;
    }

    /// <summary>Anota el resultado de un renglón; si ya no está en el borrador, no hace nada.</summary>
    public void AnotarResultado(MaestroWriteSesion sesion, string alias, Item item, bool hecho, string? error)
    {
        lock (_puerta)
            AnotarResultadoBajoLlave(sesion, alias, item, hecho, error);
    }

    private void AnotarResultadoBajoLlave(MaestroWriteSesion sesion, string alias, Item item, bool hecho, string? error)
    {
        var s = Cargar(sesion, alias);
        // Looks the row up by Tipo and Destino rather than by reference, so an item taken from
        // CargarSesion or Items still finds its row.
        var actual = s.Items.FirstOrDefault(i =>
            string.Equals(i.Tipo, item.Tipo, StringComparison.OrdinalIgnoreCase)
            && string.Equals(i.Destino, item.Destino, StringComparison.OrdinalIgnoreCase));
        if (actual is null)
            return;
        actual.Hecho = hecho;
        actual.Error = error;
        // Recording a result saves the draft without raising Revision.
        Guardar(sesion, alias, s);
    }

    /// <summary>Un PropuestaId por borrador activo; se genera si todavía no hay uno.</summary>
    public string AsegurarPropuestaId(MaestroWriteSesion sesion, string alias, string? id = null)
    {
        lock (_puerta)
            return AsegurarPropuestaIdBajoLlave(sesion, alias, id);
    }

    private string AsegurarPropuestaIdBajoLlave(MaestroWriteSesion sesion, string alias, string? id)
    {
        var s = Cargar(sesion, alias);
        // An existing id always wins; the id argument is used only when the draft has none yet.
        if (string.IsNullOrWhiteSpace(s.PropuestaId))
        {
            // The "N" format gives 32 hex digits with no hyphens.
            s.PropuestaId = string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString("N") : id;
            Guardar(sesion, alias, s);
        }
        return s.PropuestaId;
    }

    /// <summary>
    /// Cargar takes the lock itself; if no draft exists, an empty one is created and cached, so a
    /// new draft reads Revision 0 and PropuestaId null.
    /// </summary>
    public int RevisionDe(MaestroWriteSesion sesion, string alias) => Cargar(sesion, alias).Revision;
    public string? PropuestaIdDe(MaestroWriteSesion sesion, string alias) => Cargar(sesion, alias).PropuestaId;

    /// <summary>Copia de la sesión con su propia lista de renglones.</summary>
    public Sesion CargarSesion(MaestroWriteSesion sesion, string alias)
    {
        lock (_puerta)
        {
            // The list is new but the Item objects are the cached ones, so editing an item here
            // also edits the cached draft.
            var s = Cargar(sesion, alias);
            return new Sesion
            {
                PropuestaId = s.PropuestaId,
                AliasClaims = s.AliasClaims,
                AliasDatos = s.AliasDatos,
                Revision = s.Revision,
                Aplicado = s.Aplicado,
                Items = [.. s.Items]
            };
        }
    }

    /// <summary>Grabación completa de la sesión.</summary>
    public void GuardarSesion(MaestroWriteSesion sesion, string alias, Sesion s)
    {
        // Replaces the cache entry and overwrites the file with s exactly as given, including its
        // Revision.
        Guardar(sesion, alias, s);
    }

    public IReadOnlyList<Item> Items(MaestroWriteSesion sesion, string alias)
    {
        lock (_puerta)
            return [.. Cargar(sesion, alias).Items];
    }

    /// <summary>Anota ambos alias en la sesión del alias de datos.</summary>
    public void AnotarAlias(MaestroWriteSesion sesion, string aliasDatos, string aliasClaims)
    {
        lock (_puerta)
            AnotarAliasBajoLlave(sesion, aliasDatos, aliasClaims);
    }

    private void AnotarAliasBajoLlave(MaestroWriteSesion sesion, string aliasDatos, string aliasClaims)
    {
        // Both aliases are stored only in the session keyed by aliasDatos.
        var s = Cargar(sesion, aliasDatos);
        s.AliasDatos = aliasDatos;
        s.AliasClaims = aliasClaims;
        Guardar(sesion, aliasDatos, s);
    }

    /// <summary>
    /// Aplica el retoque a los renglones aún no ejecutados. Si devuelve un mensaje, esos renglones
    /// quedan estampados con el turno actual y se graba una nueva revisión.
    /// </summary>
    public string? Retocar(MaestroWriteSesion sesion, string alias, Func<List<Item>, string?> retoque)
    {
        lock (_puerta)
            return RetocarBajoLlave(sesion, alias, retoque);
    }

    private string? RetocarBajoLlave(MaestroWriteSesion sesion, string alias, Func<List<Item>, string?> retoque)
    {
        var s = Cargar(sesion, alias);
        // The list is new but holds the cached items, so the retoque edits them in place; adding
        // to or removing from this list does not change s.Items.
        var pendientes = s.Items.Where(i => !i.Hecho).ToList();
        var mensaje = retoque(pendientes);
        if (mensaje is null)
            return null;
        // Stamping the current turn makes PuedeAplicar return false until a later turn.
        foreach (var item in pendientes)
            item.TurnId = sesion.TurnId;
        s.Revision++;
        Guardar(sesion, alias, s);
        return mensaje;
    }

    /// <summary>El borrador pasó a estado aplicado.</summary>
    public void MarcarAplicado(MaestroWriteSesion sesion, string alias)
    {
        lock (_puerta)
            MarcarAplicadoBajoLlave(sesion, alias);
    }

    private void MarcarAplicadoBajoLlave(MaestroWriteSesion sesion, string alias)
    {
        var s = Cargar(sesion, alias);
        // The rows stay in the draft, so Texto still lists them until the next Upsert clears them.
        s.Aplicado = true;
        s.Revision++;
        Guardar(sesion, alias, s);
    }

    /// <summary>
    /// Solo se puede aplicar si hay renglones pendientes y ninguno se armó o modificó en el
    /// mismo turno que el actual.
    /// </summary>
    public bool PuedeAplicar(MaestroWriteSesion sesion, string alias)
    {
        lock (_puerta)
        {
            // For example, two pending rows with one stamped with the current TurnId give false,
            // and no pending rows also give false.
            var pendientes = Cargar(sesion, alias).Items.Where(i => !i.Hecho).ToList();
            return pendientes.Count > 0
                && pendientes.All(i => !string.Equals(i.TurnId, sesion.TurnId, StringComparison.Ordinal));
        }
    }

    public void Limpiar(MaestroWriteSesion sesion, string alias)
    {
        lock (_puerta)
        {
            _cache.Remove(Key(sesion, alias));
            // Errors when deleting the file are ignored; the next Cargar starts from an empty
            // Sesion if the file is gone.
            try { File.Delete(ArchivoSesion(sesion, alias)); } catch { }
        }
    }

    /// <summary>Vista que ve el modelo: el borrador vigente y el estado de cada renglón.</summary>
    public string Texto(MaestroWriteSesion sesion, string alias)
    {
        // Works on a copy taken under the lock, so the lock is not held while the text is built.
        var s = CargarSesion(sesion, alias);
        if (s.Items.Count == 0)
            return "No hay borrador pendiente.";
        var txt = new System.Text.StringBuilder();
        txt.Append("BORRADOR (").Append(s.Items.Count).Append(" renglón(es)):\n");
        var n = 1;
        foreach (var it in s.Items)
        {
            // Hecho takes precedence, so a row that is done shows "aplicado" even if it still has
            // an Error.
            var estado = it.Hecho ? "aplicado" : string.IsNullOrWhiteSpace(it.Error) ? "pendiente" : "error";
            txt.Append(n++).Append(". [").Append(estado).Append("] ").Append(it.Titulo);
            if (!string.IsNullOrWhiteSpace(it.Resumen))
                txt.Append(" — ").Append(it.Resumen);
            if (!it.Hecho && !string.IsNullOrWhiteSpace(it.Error))
                txt.Append(" — ERROR: ").Append(it.Error);
            txt.Append('\n');
            foreach (var wn in it.Advertencias)
                txt.Append("   OJO: ").Append(wn).Append('\n');
        }
        txt.Append("Podés seguir corrigiendo: se actualiza esta misma tarjeta.");
        return txt.ToString();
    }

    public static string Empaquetar<T>(T dto) => JsonSerializer.Serialize(dto, JsonOpts);
    /// <summary>
    /// Blank JSON gives default, which is null for reference types.
    /// </summary>
    public static T? Desempaquetar<T>(string json)
        => string.IsNullOrWhiteSpace(json)
            ? default
            : JsonSerializer.Deserialize<T>(json, JsonOpts);

    private Sesion Cargar(MaestroWriteSesion sesion, string alias)
    {
        lock (_puerta)
        {
            var key = Key(sesion, alias);
            // The lookup order is cache, then disk file, then a new empty session.
            if (_cache.Get<Sesion>(key) is { } fromCache)
                return fromCache;
            if (LeerDisco(ArchivoSesion(sesion, alias)) is { } fromDisco)
            {
                // A session read back from disk gets a fresh fourteen-day cache expiry.
                _cache.Set(key, fromDisco, CacheOpts());
                return fromDisco;
            }
            var nueva = new Sesion();
            // The empty session is cached but is written to disk only at the next Guardar.
            _cache.Set(key, nueva, CacheOpts());
            return nueva;
        }
    }

    private void Guardar(MaestroWriteSesion sesion, string alias, Sesion s)
    {
        lock (_puerta)
        {
            _cache.Set(Key(sesion, alias), s, CacheOpts());
            EscribirDisco(ArchivoSesion(sesion, alias), s);
        }
    }

    /// <summary>
    /// Size 1 lets a cache with a SizeLimit count each draft as one unit. The expiry is absolute,
    /// so reads do not extend it.
    /// </summary>
    private static MemoryCacheEntryOptions CacheOpts() => new()
    {
        AbsoluteExpirationRelativeToNow = Vigencia,
        Size = 1
    };

    // El borrador sobrevive a reinicios del proceso dentro de la vigencia de dos semanas;
    // vencido, se borra del disco.
    internal static Sesion? LeerDisco(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // Age is measured from the file's last write; for example, a file written fifteen days
            // ago is deleted and treated as absent.
            if (DateTime.UtcNow - File.GetLastWriteTimeUtc(path) > Vigencia)
            {
                File.Delete(path);
                return null;
            }
            return JsonSerializer.Deserialize<Sesion>(File.ReadAllText(path), JsonOpts);
        }
        catch
        {
            // Any failure to read or parse the file yields null, so Cargar starts an empty draft.
            return null;
        }
    }

    private static void EscribirDisco(string path, Sesion dato)
    {
        try
        {
            // Creates the drafts folder on first write.
            var carpeta = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(carpeta))
                Directory.CreateDirectory(carpeta);
            File.WriteAllText(path, JsonSerializer.Serialize(dato, JsonOpts));
        }
        catch
        {
        }
    }

    internal static string CarpetaDisco() => Path.Combine(FuncionesComunes.PUBLIC_PATH, "ralbetia", "maestros-drafts");

    /// <summary>
    /// The file name is alias-user.json, with the user name passed through Limpio.
    /// </summary>
    private static string ArchivoSesion(MaestroWriteSesion sesion, string alias)
        => Path.Combine(CarpetaDisco(), $"{alias}-{Limpio(sesion.Usuario)}.json");

    // Nombre de archivo determinista por quien pregunta.
    private static string Limpio(string texto)
    {
        // A null user becomes "anonimo". Characters that are invalid in file names become '_', so
        // for example "ana/perez" becomes "ana_perez".
        var r = (texto ?? "anonimo").Trim();
        foreach (var invalido in Path.GetInvalidFileNameChars())
            r = r.Replace(invalido, '_');
        // A name that is empty after trimming, such as "   ", also falls back to "anonimo".
        return r.Length > 0 ? r : "anonimo";
    }
    /// <summary>
    /// The cache key uses the raw Usuario, unlike the file name, which is cleaned.
    /// </summary>
    private static string Key(MaestroWriteSesion sesion, string alias) => $"maestros-ia:previa:{alias}:{sesion.Usuario}";
}
