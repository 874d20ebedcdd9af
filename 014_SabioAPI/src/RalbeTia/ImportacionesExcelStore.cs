using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Caching.Memory;
using RalbeTia.Sdk.Multimodal;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Corpus de Importaciones (lista en Excel) por sesión PARA QUE EL AGENTE LA MIRE: una foto del
/// archivo que el usuario acaba de adjuntar en el chat. El caller inyecta el archivo en cada turno
/// y el plugin lee de aquí las cifras de verdad. Sesión corta (12 h) y tope de archivos: es
/// per-chat, transitorio.
/// </summary>
public sealed class ImportacionesExcelStore(IMemoryCache cache, ArchivosSelrovikStore armados)
    : IConversationFiles
{
    /// <summary>
    /// El archivo que Selrovik ARMÓ para esta persona, buscado por una parte de su nombre.
    /// </summary>
    public AgentAttachment? ArmadoPorSelrovik(string alias, string usuario, string nombre)
    {
        // Takes the first of the person's built files whose name contains the trimmed fragment,
        // ignoring case; an empty fragment matches the first file.
        var hallada = _armados.DeLaPersona(alias, usuario).Select(a => a.Item2)
            .FirstOrDefault(a => a.Nombre.Contains(nombre.Trim(), StringComparison.OrdinalIgnoreCase));
        return hallada == null
            ? null
            : new AgentAttachment(AgentAttachmentKind.Document, hallada.Nombre, hallada.ContentType,
                Convert.ToBase64String(hallada.Datos));
    }

    /// <summary>
    /// At most 20 files per chat; a twenty-first evicts the oldest.
    /// </summary>
    private const int Tope = 20;
    // El original que el usuario subió; caduca con la sesión como todo lo del chat.
    private sealed record Original(string Nombre, byte[] Bytes);

    private readonly IMemoryCache _cache = cache;
    private readonly ArchivosSelrovikStore _armados = armados;
    private static readonly TimeSpan Vigencia = TimeSpan.FromHours(12);

    /// <summary>
    /// El ORIGINAL que el usuario subió al chat, guardado bajo el id que se le asigna. Sin id o
    /// sin contenido no se guarda nada; sin nombre se usa «lista.xlsx».
    /// </summary>
    public void GuardarOriginal(string alias, string usuario, string id, string nombre, byte[] bytes)
    {
        // Nothing is stored without an id or content, so a later lookup by that id returns null.
        if (string.IsNullOrWhiteSpace(id) || bytes.Length == 0) return;
        // Size = 1 lets the entry count against a size-limited cache; such a cache rejects entries
        // with no size.
        _cache.Set(ClaveOriginal(alias, usuario, id),
            new Original(string.IsNullOrWhiteSpace(nombre) ? "lista.xlsx" : nombre, bytes),
            new MemoryCacheEntryOptions { AbsoluteExpirationRelativeToNow = Vigencia, Size = 1 });
    }

    public (string Nombre, byte[] Bytes)? TomarOriginal(string alias, string usuario, string id)
    {
        // Keys are case-insensitive for alias and user but not for the id, so "ABC" and "abc" are
        // different originals.
        if (!_cache.TryGetValue(ClaveOriginal(alias, usuario, id), out Original? o) || o is null) return null;
        return (o.Nombre, o.Bytes);
    }

    /// <summary>
    /// Mete el archivo que acaba de adjuntarse en ESTE chat (misma sesión y persona). Un archivo con
    /// el mismo nombre sustituye al anterior; el tope acota la lista descartando los más antiguos.
    /// </summary>
    public void Guardar(string alias, string usuario, string sessionId, AgentAttachment archivo)
    {
        // The bag is fetched outside the lock; the lock only guards its list, not the cache entry.
        var bolsa = BolsaDe(Clave(alias, usuario, sessionId));
        lock (bolsa.Puerta)
        {
            // La misma lista enviada otra vez en el chat no duplica, sustituye.
            var i = bolsa.Archivos.FindIndex(a =>
                string.Equals(a.FileName, archivo.FileName, StringComparison.OrdinalIgnoreCase));
            // The previous copy is removed and the resent list goes to the end, so it counts as
            // newest for trimming.
            if (i >= 0) bolsa.Archivos.RemoveAt(i);
            bolsa.Archivos.Add(archivo);
            // Removing from the front drops the oldest additions: with 21 files, index 0 goes.
            while (bolsa.Archivos.Count > Tope)
                bolsa.Archivos.RemoveAt(0);
        }
    }

    public AgentAttachment? Tomar(string alias, string usuario, string sessionId)
    {
        var todos = Recall(alias, usuario, sessionId);
        // The newest file is the last one in the list, since new files are appended at the end.
        return todos.Count == 0 ? null : todos[todos.Count - 1];
    }

    public IReadOnlyList<AgentAttachment> Recall(string alias, string usuario, string sessionId)
    {
        var clave = Clave(alias, usuario, sessionId);
        if (!_cache.TryGetValue(clave, out object? guardado) || guardado is not Bolsa bolsa) return Array.Empty<AgentAttachment>();
        // Returns a copy taken under the lock so callers can enumerate while other turns keep
        // adding.
        lock (bolsa.Puerta) return bolsa.Archivos.ToList();
    }

    private Bolsa BolsaDe(string clave)
    {
        if (_cache.TryGetValue(clave, out object? guardado))
        {
            if (guardado is Bolsa existente) return existente;
            // A value of another type under this key is dropped so the bag can take its place.
            _cache.Remove(clave); // entrada ajena bajo la misma clave
        }
        // Two concurrent first calls may each build a bag; the expiry is absolute, so twelve hours
        // after creation the whole chat's files vanish even if still in use.
        return _cache.GetOrCreate(clave, entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = Vigencia;
            entry.Size = 1;
            return new Bolsa();
        })!;
    }

    private static string ClaveOriginal(string alias, string usuario, string id) =>
        "imp-xlsx-original:" + alias.Trim().ToLowerInvariant() + ":" + usuario.Trim().ToLowerInvariant() + ":" + id.Trim();

    private static string Clave(string alias, string usuario, string sessionId) =>
        "imp-xlsx:" + alias.Trim().ToLowerInvariant() + ":" + usuario.Trim().ToLowerInvariant() + ":" + sessionId.Trim();

    /// <summary>La bolsa de este chat; la puerta protege la lista de accesos concurrentes.</summary>
    private sealed class Bolsa
    {
        public object Puerta { get; } = new();
        public List<AgentAttachment> Archivos { get; } = [];
    }
}
