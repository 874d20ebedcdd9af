/*
 * Keeps a batch of pending user-account changes for each session user and alias, in IMemoryCache
 * and also as a JSON file on disk so it outlives process restarts. Callers add items with Upsert,
 * stamp the batch with AsegurarPropuestaId, check PuedeAplicar, record each outcome with
 * AnotarResultado and close the batch with MarcarAplicado; Texto renders it for the chat. Reads go
 * through Cargar (cache, then disk, else a new empty Sesion) and writes through Guardar (cache
 * plus disk). The public mutating methods other than GuardarSesion take the single _puerta lock
 * around their load-modify-save.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Caching.Memory;
using QuataTia.DTOs.RalbeTia;
using Comunes;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Buzón de cambios pendientes de Usuarios IA, por sesión y alias.
/// Las tools NO tocan la base: anotan intenciones y se aplican solo tras
/// confirmación explícita. Vive en la caché del proceso y además en disco (JSON),
/// así sobrevive a un redeploy del binario.
/// </summary>
public sealed class UsuariosIAPreviaStore
{
    /// <summary>
    /// Used twice: as the cache entry's absolute expiration and as the maximum file age, so
    /// LeerDisco deletes a file last written more than 14 days ago.
    /// </summary>
    private static readonly TimeSpan Vigencia = TimeSpan.FromDays(14);
    /// <summary>
    /// SinClaves looks for the camelCase names "clavePlano" and "payloadJson", so changing this
    /// naming policy would stop the scrubbing from matching.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOpts =
        new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// An item is identified by Tipo plus Destino, compared case-insensitively. Huella is compared
    /// ordinally to tell an identical re-annotation from a changed one.
    /// </summary>
    public sealed class Item
    {
        /// <summary>true = se aplicó con éxito.</summary>
        public bool Hecho { get; set; }
        /// <summary>Causa, si la grabación falló. Queda a la vista para corregir y reintentar.</summary>
        public string Error { get; set; }
        /// <summary>
        /// The value "grabar" also enables matching by the email inside PayloadJson.
        /// </summary>
        public string Tipo { get; set; } = "";
        /// <summary>Cuenta a la que apunta el cambio.</summary>
        public string Destino { get; set; } = "";
        public string Huella { get; set; } = "";
        /// <summary>
        /// Read by PuedeAplicar. Upsert keeps the stored TurnId when Huella is unchanged, so
        /// re-sending the same change does not move it into the current turn.
        /// </summary>
        public string TurnId { get; set; } = "";
        public string Resumen { get; set; } = "";
        /// <summary>
        /// JSON text, typically from Empaquetar. Its top-level "email" is used for matching, and
        /// properties named clavePlano inside it are nulled on disk.
        /// </summary>
        public string PayloadJson { get; set; } = "";
    }

    public sealed class Sesion
    {
        /// <summary>Codename estable del lote.</summary>
        public string PropuestaId { get; set; }
        /// <summary>
        /// Set only by AnotarAlias, which stores the session under the aliasDatos key.
        /// </summary>
        public string AliasClaims { get; set; }

        public string AliasDatos { get; set; }
        /// <summary>Sube cada vez que se asegura la propuesta.</summary>
        public int Revision { get; set; }
        /// <summary>true = el lote ya se grabó: el próximo cambio arranca uno nuevo.</summary>
        public bool Aplicado { get; set; }
        public List<Item> Items { get; set; } = new();
    }

    private readonly IMemoryCache _cache;
    /// <summary>
    /// One lock shared by every session. Monitor locks are reentrant, so Cargar and Guardar
    /// re-locking inside an outer lock does not deadlock.
    /// </summary>
    private readonly object _puerta = new();

    public UsuariosIAPreviaStore(IMemoryCache cache) { _cache = cache; }

    // ---------------------------------------------------------------- buzón

    public void Upsert(UsuarioWriteSesion sesion, string alias, Item item)
    {
        lock (_puerta) UpsertBajoLlave(sesion, alias, item);
    }

    private void UpsertBajoLlave(UsuarioWriteSesion sesion, string alias, Item item)
    {
        // The returned Sesion is the instance held by the cache, so it is mutated in place and
        // then saved.
        Sesion s = Cargar(sesion, alias);
        // Un lote ya grabado no debe atraparse por un cambio posterior.
        if (s.Aplicado)
        {
            s.Items.Clear();
            // Resets the id and revision too, so the next AsegurarPropuestaId produces a fresh id
            // with Revision 1.
            s.PropuestaId = null; s.Revision = 0; s.Aplicado = false;
        }
        // Falls back to email matching only when no Tipo/Destino match exists.
        int i2 = s.Items.FindIndex(x => x.Tipo.Equals(item.Tipo, StringComparison.OrdinalIgnoreCase)
                                     && x.Destino.Equals(item.Destino, StringComparison.OrdinalIgnoreCase));
        // Un grabar con el mismo email que otro ya anotado es la misma cuenta, no dos pendientes.
        if (i2 < 0) i2 = IndiceMismaPersona(s.Items, item);
        if (i2 >= 0 && string.Equals(s.Items[i2].Huella, item.Huella, StringComparison.Ordinal))
        {
            // Example: item stored in turn "t1" with Huella "h", sent again in turn "t2" with "h":
            // it keeps "t1", so PuedeAplicar can still pass in "t2".
            item.TurnId = s.Items[i2].TurnId;
            // Re-anotar exactamente igual un grabado exitoso no vuelve a pendiente.
            if (s.Items[i2].Hecho)
            { item.Hecho = true; item.Error = null; }
        }
        // A matched entry is replaced wholesale, so a changed Huella gets the caller's new TurnId
        // and loses its Hecho/Error state.
        if (i2 >= 0) s.Items[i2] = item; else s.Items.Add(item);
        Guardar(sesion, alias, s);
    }

    public void AnotarResultado(UsuarioWriteSesion sesion, string alias, Item item, bool hecho, string error)
    {
        lock (_puerta)
        {
            Sesion s = Cargar(sesion, alias);
            int i = s.Items.FindIndex(x => x.Tipo.Equals(item.Tipo, StringComparison.OrdinalIgnoreCase)
                                         && x.Destino.Equals(item.Destino, StringComparison.OrdinalIgnoreCase));
            // Item does not override Equals, so this only finds the very same instance already in
            // the list.
            if (i < 0) i = s.Items.IndexOf(item);
            // An unknown item is ignored without saving.
            if (i < 0) return;
            s.Items[i].Hecho = hecho;
            // Success always clears the error. A failure keeps its message so Texto can show it.
            s.Items[i].Error = hecho ? null : error;
            // Blank values leave the stored payload and summary untouched.
            if (!string.IsNullOrWhiteSpace(item.PayloadJson)) s.Items[i].PayloadJson = item.PayloadJson;
            if (!string.IsNullOrWhiteSpace(item.Resumen)) s.Items[i].Resumen = item.Resumen;
            Guardar(sesion, alias, s);
        }
    }

    public string AsegurarPropuestaId(UsuarioWriteSesion sesion, string alias)
    {
        lock (_puerta)
        {
            var s = Cargar(sesion, alias);
            if (string.IsNullOrWhiteSpace(s.PropuestaId))
                s.PropuestaId = Guid.NewGuid().ToString("N")[..12];
            // Incremented on every call, even when the id already existed.
            s.Revision++;
            Guardar(sesion, alias, s);
            return s.PropuestaId;
        }
    }

    /// <summary>
    /// Reads without updating anything; a missing session yields 0.
    /// </summary>
    public int RevisionDe(UsuarioWriteSesion sesion, string alias)
        => Cargar(sesion, alias).Revision;

    public string PropuestaIdDe(UsuarioWriteSesion sesion, string alias)
        => Cargar(sesion, alias).PropuestaId;

    public Sesion CargarSesion(UsuarioWriteSesion sesion, string alias)
        => Cargar(sesion, alias);

    /// <summary>
    /// Takes no lock of its own; a caller doing load-modify-save through these two methods is not
    /// serialized against the locked methods.
    /// </summary>
    public void GuardarSesion(UsuarioWriteSesion sesion, string alias, Sesion s)
        => Guardar(sesion, alias, s);

    public void AnotarAlias(UsuarioWriteSesion sesion, string aliasDatos, string aliasClaims)
    {
        lock (_puerta)
        {
            Sesion s = Cargar(sesion, aliasDatos);
            s.AliasDatos = aliasDatos; s.AliasClaims = aliasClaims;
            Guardar(sesion, aliasDatos, s);
        }
    }

    public void MarcarAplicado(UsuarioWriteSesion sesion, string alias)
    {
        lock (_puerta)
        { Sesion s = Cargar(sesion, alias); s.Aplicado = true; s.Items.Clear(); Guardar(sesion, alias, s); }
    }

    /// <summary>Hay cambios y todos se anotaron en un turno anterior al actual.</summary>
    public bool PuedeAplicar(UsuarioWriteSesion sesion, string alias)
    {
        lock (_puerta)
        {
            Sesion s = Cargar(sesion, alias);
            // False on an empty batch. Example: items from turns "t1" and "t2" with current turn
            // "t3" gives true; any item noted in "t3" gives false.
            return s.Items.Count > 0 && s.Items.All(i => !string.Equals(i.TurnId, sesion.TurnId, StringComparison.Ordinal));
        }
    }

    public IReadOnlyList<Item> Items(UsuarioWriteSesion sesion, string alias)
    {
        // A copy of the list, but the Item objects are the stored ones.
        lock (_puerta) return [.. Cargar(sesion, alias).Items];
    }

    public void Limpiar(UsuarioWriteSesion sesion, string alias)
    {
        lock (_puerta)
        {
            _cache.Remove(Key(sesion, alias));
            // Delete errors are swallowed, so Limpiar never throws for disk problems.
            try { File.Delete(ArchivoSesion(sesion, alias)); } catch { /* sin disco no hay nada que borrar */ }
        }
    }

    // --- Texto para el chat ---

    public string Texto(UsuarioWriteSesion sesion, string alias, int corteRenglon = 0)
    {
        var s = Cargar(sesion, alias);
        if (s.Items.Count == 0)
            return "No hay previa pendiente.";

        StringBuilder sb = new();
        sb.Append("PREVIA (").Append(s.Items.Count).Append(" cambio(s)");
        // Only unsaved items with a non-blank Error count as failed. Example: 4 items, 1 Hecho, 1
        // with Error gives "2 pendientes, 1 grabados, 1 con error".
        int fallaron = s.Items.Count(i => !i.Hecho && !string.IsNullOrWhiteSpace(i.Error));
        int hechos = s.Items.Count(i => i.Hecho);
        if (hechos > 0 || fallaron > 0)
            sb.Append(": ").Append(s.Items.Count - hechos - fallaron).Append(" pendientes, ")
              .Append(hechos).Append(" grabados, ").Append(fallaron).Append(" con error");
        sb.Append("):\n");
        int n = 1;
        foreach (Item i in s.Items)
        {
            string estado = i.Hecho ? "grabado" : string.IsNullOrWhiteSpace(i.Error) ? "pendiente" : "error";
            // 0 disables truncation. Example: limit 10 and a 25-character summary gives the first
            // 10 characters, trailing spaces trimmed, plus "…".
            string corto = corteRenglon > 0 && i.Resumen.Length > corteRenglon ? i.Resumen[..corteRenglon].TrimEnd() + "…" : i.Resumen;
            sb.Append(n++).Append(". [").Append(estado).Append("] ").Append(corto);
            if (!i.Hecho && !string.IsNullOrWhiteSpace(i.Error))
                sb.Append(" — ").Append(i.Error);
            sb.Append('\n');
        }
        sb.Append("Podés seguir cambiando cosas: actualizo esta previa. ");
        sb.Append("Cuando esté, decí que la grabe.");
        return sb.ToString();
    }

    // ---------------------------------------------------------------- serialización

    public static string Empaquetar<T>(T dto) => JsonSerializer.Serialize(dto, JsonOpts);

    public static T Desempaquetar<T>(string json)
        => string.IsNullOrWhiteSpace(json) ? default : JsonSerializer.Deserialize<T>(json, JsonOpts);

    private Sesion Cargar(UsuarioWriteSesion sesion, string alias)
    {
        lock (_puerta)
        {
            Sesion guardado = _cache.Get<Sesion>(Key(sesion, alias));
            // Cache first; on a miss the disk copy is loaded and re-cached.
            if (guardado != null) return guardado;
            Sesion desdeDisco = LeerDisco(ArchivoSesion(sesion, alias));
            if (desdeDisco != null)
            {
                _cache.Set(Key(sesion, alias), desdeDisco, CacheOpts());
                return desdeDisco;
            }
            // A fresh empty Sesion is neither cached nor written until Guardar is called.
            return new Sesion();
        }
    }

    private void Guardar(UsuarioWriteSesion sesion, string alias, Sesion s)
    {
        lock (_puerta)
        {
            // The cache entry is set before the disk write, so a failed write still leaves the
            // change in memory.
            _cache.Set(Key(sesion, alias), s, CacheOpts());
            // La caché acelera; el lote vive además en disco para sobrevivir reinicios y redeploys.
            EscribirDisco(ArchivoSesion(sesion, alias), s);
        }
    }

    /// <summary>
    /// Size = 1 lets entries be stored in a cache configured with a SizeLimit, which rejects
    /// entries without a size.
    /// </summary>
    private static MemoryCacheEntryOptions CacheOpts() => new()
    { AbsoluteExpirationRelativeToNow = Vigencia, Size = 1 };

    internal static Sesion LeerDisco(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // An expired file is deleted here, so an old batch is dropped on its first read.
            if (DateTime.UtcNow - File.GetLastWriteTimeUtc(path) > Vigencia)
            {
                File.Delete(path);
                return null;
            }
            return JsonSerializer.Deserialize<Sesion>(File.ReadAllText(path), JsonOpts);
        }
        catch
        {
            // Missing, unreadable or malformed files all come back as null and are treated as an
            // empty session.
            return null;
        }
    }

    internal static void EscribirDisco<T>(string path, T dato)
    {
        try
        {
            string carpeta = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(carpeta)) Directory.CreateDirectory(carpeta);
            // Serialized to a node first so secrets can be nulled before anything reaches the
            // file.
            JsonNode nodo = JsonSerializer.SerializeToNode(dato, JsonOpts);
            SinClaves(nodo);
            // A null value is written as the literal "null".
            File.WriteAllText(path, nodo?.ToJsonString(JsonOpts) ?? "null");
        }
        catch { /* sin disco la previa sigue en caché */ }
    }

    /// <summary>Vacía las claves en texto plano antes de escribir a disco, también dentro de payloadJson.</summary>
    private static void SinClaves(JsonNode nodo)
    {
        if (nodo is JsonArray arreglo)
        {
            foreach (JsonNode hijo in arreglo) SinClaves(hijo);
            return;
        }
        if (nodo is not JsonObject obj) return;
        // Sets the property to JSON null rather than removing it.
        if (obj.ContainsKey("clavePlano")) obj["clavePlano"] = null;
        if (obj.TryGetPropertyValue("payloadJson", out JsonNode payload) && payload != null
            && payload.GetValueKind() == JsonValueKind.String)
        {
            string texto = payload.GetValue<string>();
            if (!string.IsNullOrWhiteSpace(texto))
            {
                try
                {
                    // The payload is a JSON string holding JSON, so it is parsed, scrubbed and
                    // written back as a string.
                    JsonNode interno = JsonNode.Parse(texto);
                    SinClaves(interno);
                    obj["payloadJson"] = interno?.ToJsonString(JsonOpts) ?? texto;
                }
                catch (JsonException) { /* payload no JSON: se deja como está */ }
            }
        }
        // payloadJson is skipped because it was already handled as embedded text above.
        foreach (var par in obj.ToList())
            if (par.Key != "payloadJson") SinClaves(par.Value);
    }

    internal static string CarpetaDisco()
        => Path.Combine(FuncionesComunes.PUBLIC_PATH, "ralbetia", "usuarios-drafts");

    /// <summary>
    /// Both parts go through Seguro, e.g. alias "ventas" and user "ana.p" give
    /// "sesion-ventas-ana_p.json".
    /// </summary>
    private static string ArchivoSesion(UsuarioWriteSesion sesion, string alias)
        => Path.Combine(CarpetaDisco(), "sesion-" + Seguro(alias) + "-" + Seguro(sesion.Usuario) + ".json");

    internal static string Seguro(string raw)
    {
        string limpio = (raw ?? "").Trim();
        // Null or blank input becomes "_" so the file name never has an empty segment.
        if (limpio.Length == 0) return "_";
        StringBuilder sb = new(limpio.Length);
        foreach (char c in limpio)
            sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        return sb.ToString();
    }

    private static int IndiceMismaPersona(List<Item> items, Item nuevo)
    {
        // Only two "grabar" items with the same non-empty email, compared case-insensitively, are
        // treated as the same account.
        if (!nuevo.Tipo.Equals("grabar", StringComparison.OrdinalIgnoreCase)) return -1;
        string email = EmailDePayload(nuevo.PayloadJson);
        if (email.Length == 0) return -1;
        return items.FindIndex(x => x.Tipo.Equals("grabar", StringComparison.OrdinalIgnoreCase)
                                 && EmailDePayload(x.PayloadJson).Equals(email, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the trimmed top-level "email", or "" when the text is blank, not JSON or has no such
    /// property.
    /// </summary>
    private static string EmailDePayload(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return "";
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("email", out JsonElement email))
                return (email.GetString() ?? "").Trim();
        }
        catch (JsonException) { /* payload ilegible: sin email */ }
        return "";
    }

    private static string Key(UsuarioWriteSesion sesion, string alias)
        => "usuarios-ia:previa:" + alias + ":" + sesion.Usuario;
}
