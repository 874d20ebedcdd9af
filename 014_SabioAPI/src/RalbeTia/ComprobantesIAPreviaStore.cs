using System.IO;
using System.Text.Json;
using Comunes;
using Microsoft.Extensions.Caching.Memory;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Borrador del agente de comprobantes (tipos, tramos, reglas, talonarios y cajas), guardado en dos lugares: la memoria del proceso y un archivo en
/// <c>Public</c>. La memoria es la vía rápida; el archivo permite recuperar el borrador si la memoria ya no lo tiene.
///
/// Mapeado por empresa + usuario: un usuario no toca el borrador de otro.
/// </summary>
public sealed class ComprobantesIAPreviaStore
{
    /// <summary>
    /// Entries expire 14 days after the last write, both in the cache and on disk (file age is
    /// measured by its last write time).
    /// </summary>
    private static readonly TimeSpan Vigencia = TimeSpan.FromDays(14);

    internal static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// The cache returns the live Sesion object, so every mutation must happen under _puerta and
    /// then go through Guardar to reach disk.
    /// </summary>
    private readonly IMemoryCache _cache;
    /// <summary>
    /// One lock for all users and companies; nested locks in Cargar and Guardar are fine because
    /// Monitor locks are reentrant.
    /// </summary>
    private readonly object _puerta = new();

    public ComprobantesIAPreviaStore(IMemoryCache cache) => _cache = cache;

    public sealed class Item
    {
        public string Tipo { get; set; } = "";
        public string Destino { get; set; } = "";
        public string Accion { get; set; } = "";
        public string Huella { get; set; } = "";
        /// <summary>Turno en el que esta preview se hizo.</summary>
        public string TurnId { get; set; } = "";
        public string Titulo { get; set; } = "";
        public string Resumen { get; set; } = "";
        public List<string> Advertencias { get; set; } = [];
        public List<string> Detalles { get; set; } = [];
        public string PayloadJson { get; set; } = "";
        /// <summary>Se tildan cuando el commit salió bien; los tildados se saltean al retocar.</summary>
        public bool Hecho { get; set; }
        /// <summary>Último error del commit (se reintenta tras corregir); null mientras no falle.</summary>
        public string? Error { get; set; }
    }

    public sealed class Sesion
    {
        public string? PropuestaId { get; set; }
        public string? AliasClaims { get; set; }
        public string? AliasDatos { get; set; }
        public List<Item> Items { get; set; } = [];
        public int Revision { get; set; }
        /// <summary>Una vez aplicado no se vuelve a ejecutar esta propuesta.</summary>
        public bool Aplicado { get; set; }
    }

    /// <summary>Alta o corrección por renglón (la base se toca recién al aplicar, pero el borrador sí se actualiza). Si la propuesta ya se había aplicado, el borrador arranca de cero.</summary>
    public void Upsert(ComprobanteWriteSesion sesion, string alias, Item item)
    {
        // Load, change and save must run as one step, or two concurrent upserts could each save a
        // draft missing the other's row.
        lock (_puerta) UpsertBajoLlave(sesion, alias, item);
    }

    private void UpsertBajoLlave(ComprobanteWriteSesion sesion, string alias, Item item)
    {
        // Once a proposal is applied, the next row starts a new draft with a new proposal id.
        var sesionDto = Cargar(sesion, alias);
        if (sesionDto.Aplicado)
        {
            sesionDto.Items.Clear();
            sesionDto.Aplicado = false;
            sesionDto.PropuestaId = null;
        }

        // A row is identified by Tipo plus Destino, case-insensitively; a new row with the same
        // pair replaces the old one.
        var existente = sesionDto.Items.FirstOrDefault(i =>
            string.Equals(i.Tipo, item.Tipo, StringComparison.OrdinalIgnoreCase)
            && string.Equals(i.Destino, item.Destino, StringComparison.OrdinalIgnoreCase));

        // Mismo contenido que el renglón anterior: conserva su turno (idempotente
        // ante un retry del agente o una segunda llamada legítima con los mismos datos).
        if (existente is not null)
        {
            // Only an identical fingerprint keeps the old turn; changed content takes the caller's
            // TurnId, which keeps PuedeAplicar false until a later turn.
            if (string.Equals(existente.Huella, item.Huella, StringComparison.Ordinal))
                item.TurnId = existente.TurnId;
            // The replacement goes to the end of the list, so the display order follows the latest
            // edit.
            sesionDto.Items.Remove(existente);
        }

        sesionDto.Items.Add(item);
        // Revision grows on every change; callers can compare it to detect whether the draft moved
        // since they read it.
        sesionDto.Revision++;
        Guardar(sesion, alias, sesionDto);
    }

    /// <summary>Saca del borrador los renglones cuyo <c>Destino</c> está en <paramref name="pistas"/> y devuelve sus títulos.</summary>
    public List<string> Sacar(ComprobanteWriteSesion sesion, string alias, IEnumerable<string> pistas)
    {
        lock (_puerta) return SacarBajoLlave(sesion, alias, pistas);
    }

    private List<string> SacarBajoLlave(ComprobanteWriteSesion sesion, string alias, IEnumerable<string> pistas)
    {
        var sesionDto = Cargar(sesion, alias);
        var quitados = new List<string>();
        // Null or blank hints are ignored rather than matching rows with an empty Destino.
        foreach (var pista in pistas.Select(p => (p ?? "").Trim()).Where(p => p.Length > 0))
        {
            // Por igualdad de código (mismo criterio que el Destino del renglón): con igualdad
            // por substring "309" se llevaría también el código "3090".
            var aQuitar = sesionDto.Items.Where(i => string.Equals(i.Destino, pista, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var item in aQuitar)
            {
                sesionDto.Items.Remove(item);
                quitados.Add(item.Titulo);
            }
        }
        // Nothing is saved and Revision stays the same when no row matched.
        if (quitados.Count > 0) { sesionDto.Revision++; Guardar(sesion, alias, sesionDto); }
        return quitados;
    }

    /// <summary>Marca un renglón del borrador como commiteado (o anota el error del commit).</summary>
    public void AnotarResultado(ComprobanteWriteSesion sesion, string alias, Item item, bool hecho, string? error)
    {
        lock (_puerta) AnotarResultadoBajoLlave(sesion, alias, item, hecho, error);
    }

    private void AnotarResultadoBajoLlave(ComprobanteWriteSesion sesion, string alias, Item item, bool hecho, string? error)
    {
        var sesionDto = Cargar(sesion, alias);
        var actual = sesionDto.Items.FirstOrDefault(i =>
            string.Equals(i.Tipo, item.Tipo, StringComparison.OrdinalIgnoreCase)
            && string.Equals(i.Destino, item.Destino, StringComparison.OrdinalIgnoreCase));
        // A result for a row that was removed or replaced meanwhile is dropped silently.
        if (actual is null) return;
        actual.Hecho = hecho;
        actual.Error = error;
        Guardar(sesion, alias, sesionDto);
    }

    public string AsegurarPropuestaId(ComprobanteWriteSesion sesion, string alias, string? id = null)
    {
        lock (_puerta) return AsegurarPropuestaIdBajoLlave(sesion, alias, id);
    }

    private string AsegurarPropuestaIdBajoLlave(ComprobanteWriteSesion sesion, string alias, string? id)
    {
        var sesionDto = Cargar(sesion, alias);
        // The first id wins: a later call with a different id still gets the stored one back.
        if (string.IsNullOrWhiteSpace(sesionDto.PropuestaId))
        {
            sesionDto.PropuestaId = string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString("N") : id;
            Guardar(sesion, alias, sesionDto);
        }
        return sesionDto.PropuestaId;
    }

    /// <summary>
    /// Cargar creates and caches an empty session when none exists, so even reads leave an entry
    /// behind.
    /// </summary>
    public int RevisionDe(ComprobanteWriteSesion sesion, string alias) => Cargar(sesion, alias).Revision;

    public string? PropuestaIdDe(ComprobanteWriteSesion sesion, string alias) => Cargar(sesion, alias).PropuestaId;

    /// <summary>Copia defensiva del estado para construir un respaldo sin exponer la referencia viva del store.</summary>
    public Sesion CargarSesion(ComprobanteWriteSesion sesion, string alias)
    {
        lock (_puerta)
        {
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

    /// <summary>
    /// This goes through Guardar's own lock, but not the same lock section as a CargarSesion read,
    /// so a change made between the two is overwritten.
    /// </summary>
    public void GuardarSesion(ComprobanteWriteSesion sesion, string alias, Sesion s)
        => Guardar(sesion, alias, s);

    /// <summary>Copia inmutable del borrador para revalidar un commit contra la base actual.</summary>
    public IReadOnlyList<Item> Items(ComprobanteWriteSesion sesion, string alias)
    {
        // Only the list is copied; the Item instances are the same ones the store holds.
        lock (_puerta) return [.. Cargar(sesion, alias).Items];
    }

    public void AnotarAlias(ComprobanteWriteSesion sesion, string? aliasDatos, string? aliasClaims)
    {
        lock (_puerta) AnotarAliasBajoLlave(sesion, aliasDatos, aliasClaims);
    }

    private void AnotarAliasBajoLlave(ComprobanteWriteSesion sesion, string? aliasDatos, string? aliasClaims)
    {
        // El callback puede ejecutarse en scopes distintos aun dentro de la misma
        // conexión; se persiste con el alias de datos y con ambos
        // aliases para que el RESPALDO (la propuesta) y el borrador compartan una
        // sola fuente de verdad.
        var s = Cargar(sesion, aliasDatos);
        s.AliasDatos = aliasDatos;
        s.AliasClaims = aliasClaims;
        Guardar(sesion, aliasDatos, s);
    }

    /// <summary>
    /// Retoca los renglones que quedaron SIN grabar y les pone el turno actual. Devuelve lo que
    /// devuelva el retoque, o null si el retoque no cambió nada.
    /// </summary>
    public string? Retocar(
        ComprobanteWriteSesion sesion,
        string alias,
        Func<List<Item>, string?> retoque)
    {
        lock (_puerta) return RetocarBajoLlave(sesion, alias, retoque);
    }

    private string? RetocarBajoLlave(
        ComprobanteWriteSesion sesion,
        string alias,
        Func<List<Item>, string?> retoque)
    {
        var s = Cargar(sesion, alias);
        var pendientes = s.Items.Where(i => !i.Hecho).ToList();
        // The delegate runs inside the lock and edits the live items; a null return means "no
        // change", yet edits already made stay in memory without being saved.
        var resultado = retoque(pendientes);
        if (resultado is null) return null;
        // Retouched rows take the current turn, so they cannot be applied until a later turn.
        foreach (var item in pendientes) item.TurnId = sesion.TurnId;
        s.Revision++;
        Guardar(sesion, alias, s);
        return resultado;
    }

    public void MarcarAplicado(ComprobanteWriteSesion sesion, string alias)
    {
        lock (_puerta) MarcarAplicadoBajoLlave(sesion, alias);
    }

    private void MarcarAplicadoBajoLlave(ComprobanteWriteSesion sesion, string alias)
    {
        var s = Cargar(sesion, alias);
        s.Aplicado = true;
        s.Revision++;
        Guardar(sesion, alias, s);
    }

    /// <summary>Hay algo pendiente y todo lo pendiente se preparó en un turno anterior al actual.</summary>
    public bool PuedeAplicar(ComprobanteWriteSesion sesion, string alias)
    {
        lock (_puerta)
        {
            var s = Cargar(sesion, alias);
            var pendientes = s.Items.Where(i => !i.Hecho).ToList();
            // With no pending rows this is false; a single row prepared in this same turn blocks
            // the whole apply.
            return pendientes.Count > 0 && pendientes.All(i => !string.Equals(i.TurnId, sesion.TurnId, StringComparison.Ordinal));
        }
    }

    public void Limpiar(ComprobanteWriteSesion sesion, string alias)
    {
        lock (_puerta)
        {
            _cache.Remove(Key(sesion, alias));
            // A missing file or an I/O error is ignored; the cache entry is gone anyway.
            try { File.Delete(ArchivoSesion(sesion, alias)); } catch { }
        }
    }

    public string Texto(ComprobanteWriteSesion sesion, string alias)
    {
        var s = CargarSesion(sesion, alias);
        if (s.Items.Count == 0) return "No hay borrador pendiente.";

        var texto = new System.Text.StringBuilder();
        texto.Append("BORRADOR (").Append(s.Items.Count).Append(" renglón(es)):\n");
        var n = 1;
        foreach (var item in s.Items)
        {
            // An applied row shows as applied even if an old Error is still stored.
            var estado = item.Hecho ? "aplicado" : string.IsNullOrWhiteSpace(item.Error) ? "pendiente" : "error";
            texto.Append(n++).Append(". [").Append(estado).Append("] ").Append(item.Titulo);
            if (!string.IsNullOrWhiteSpace(item.Resumen)) texto.Append(" — ").Append(item.Resumen);
            if (!item.Hecho && !string.IsNullOrWhiteSpace(item.Error)) texto.Append(" — ERROR: ").Append(item.Error);
            texto.Append('\n');
            foreach (var advertencia in item.Advertencias) { texto.Append("   OJO: ").Append(advertencia).Append('\n'); }
        }
        texto.Append("Podés seguir corrigiendo: se actualiza esta misma tarjeta.");
        return texto.ToString();
    }

    /// <summary>
    /// Empaquetado interno: la carga útil del borrador va serializada camelCase dentro del item
    /// (en memoria y en el archivo) y se saca igual al revalidar/aplicar.
    /// </summary>
    public static string Empaquetar<T>(T dto) => JsonSerializer.Serialize(dto, JsonOpts);

    public static T? Desempaquetar<T>(string? json)
        => string.IsNullOrWhiteSpace(json) ? default : JsonSerializer.Deserialize<T>(json, JsonOpts);

    private Sesion Cargar(ComprobanteWriteSesion sesion, string? alias)
    {
        lock (_puerta)
        {
            // Memory first; the disk copy is only read when the cache entry expired, was evicted
            // or the process restarted.
            var enMemoria = _cache.Get<Sesion>(Key(sesion, alias));
            if (enMemoria is not null) return enMemoria;

            var enDisco = LeerDisco(ArchivoSesion(sesion, alias));
            if (enDisco is not null)
            {
                // Also from disk the object becomes the cached instance, so later changes act on
                // it.
                _cache.Set(Key(sesion, alias), enDisco, CacheOpts());
                return enDisco;
            }

            var nueva = new Sesion();
            _cache.Set(Key(sesion, alias), nueva, CacheOpts());
            return nueva;
        }
    }

    private void Guardar(ComprobanteWriteSesion sesion, string? alias, Sesion s)
    {
        lock (_puerta)
        {
            _cache.Set(Key(sesion, alias), s, CacheOpts());
            EscribirDisco(ArchivoSesion(sesion, alias), s);
        }
    }

    private static MemoryCacheEntryOptions CacheOpts() => new()
    {
        AbsoluteExpirationRelativeToNow = Vigencia,
        Size = 1
    };

    internal static Sesion? LeerDisco(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            if (DateTime.UtcNow - File.GetLastWriteTimeUtc(path) > Vigencia)
            {
                // An old file is deleted as soon as it is read, matching the cache lifetime.
                File.Delete(path);
                return null;
            }
            // A corrupt or unreadable file yields null, so the caller starts a new empty draft and
            // the next save overwrites the file.
            return JsonSerializer.Deserialize<Sesion>(File.ReadAllText(path), JsonOpts);
        }
        catch
        {
            return null;
        }
    }

    private static void EscribirDisco(string path, Sesion dato)
    {
        try
        {
            var carpeta = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(carpeta)) Directory.CreateDirectory(carpeta);
            // Write failures are swallowed: the draft then lives only in memory until the entry
            // expires.
            File.WriteAllText(path, JsonSerializer.Serialize(dato, JsonOpts));
        }
        catch { }
    }

    internal static string CarpetaDisco()
        => Path.Combine(FuncionesComunes.PUBLIC_PATH, "ralbetia", "comprobantes-drafts");

    private static string ArchivoSesion(ComprobanteWriteSesion sesion, string? alias)
        => Path.Combine(CarpetaDisco(), alias + "-" + Limpio(sesion.Usuario) + ".json");

    private static string Limpio(string? texto)
    {
        var limpio = (texto ?? "anonimo").Trim();
        foreach (var c in Path.GetInvalidFileNameChars()) limpio = limpio.Replace(c, '_');
        // A blank user becomes "anonimo", so all users without a name share one draft per company.
        return limpio.Length != 0 ? limpio : "anonimo";
    }

    private static string Key(ComprobanteWriteSesion sesion, string? alias)
        => "comprobantes-ia:previa:" + alias + ":" + sesion.Usuario;
}
