using Microsoft.Extensions.Caching.Memory;
using RalbeTia.Sdk.Providers;

namespace SabioAPI.RalbeTia;
/// <summary>
/// Conversación corta del agente por sesión: los mensajes de los últimos turnos,
/// para que un seguimiento ("sí", "muéstrame esos pedidos") se entienda sin que
/// el usuario repita todo el contexto. La clave es empresa, usuario y sesión;
/// la entrada expira si se deja inactiva.
/// </summary>
public sealed class RalbeTiaSessionStore
{
    /// <summary>Tope de mensajes guardados por sesión.</summary>
    private const int MaxMensajesPorSesion = 60;

    private readonly IMemoryCache _cache;
    /// <summary>
    /// IMemoryCache is thread-safe per call, but the read, append, trim and write sequence on the
    /// shared list must be atomic, so one lock guards it.
    /// </summary>
    private readonly object _io = new();

    public RalbeTiaSessionStore(IMemoryCache cache) => _cache = cache;

    public IReadOnlyList<ModelMessage> GetHistory(string alias, string usuario, string sessionId)
    {
        lock (_io)
        {
            // Callers get a copy, so they can enumerate it while another turn appends to the
            // cached list.
            return _cache.TryGetValue<List<ModelMessage>>(Key(alias, usuario, sessionId), out var h)
                ? new List<ModelMessage>(h!)
                : new List<ModelMessage>();
        }
    }

    public void AppendTurn(string alias, string usuario, string sessionId,
        IReadOnlyList<ModelMessage> messages)
    {
        if (messages.Count == 0) return;
        lock (_io)
        {
            var key = Key(alias, usuario, sessionId);
            List<ModelMessage> history = _cache.TryGetValue<List<ModelMessage>>(key, out var existing)
                ? existing!
                : new List<ModelMessage>();
            // The cached list is changed in place; that is why the lock covers reads too.
            history.AddRange(messages);
            if (history.Count > MaxMensajesPorSesion)
            {
                // Recorta del inicio en bloque y avanza hasta el siguiente inicio de
                // turno (mensaje "user" cuyo contenido viene del propio usuario, no
                // de un tool_result), para no dejar bloques tool_result sueltos en
                // la primera posición.
                var excede = history.Count - MaxMensajesPorSesion;
                history.RemoveRange(0, excede);
                var siguienteInicio = history
                    .FindIndex(m => m.Role == ModelRole.User
                        && !m.Blocks.OfType<ModelContentBlock.ToolResultBlock>().Any());
                // If no real user message is left, the whole history is cleared rather than kept
                // starting mid-turn. Example: 65 messages gives 5 cut, then anything before the
                // next user prompt is cut too.
                history.RemoveRange(0, siguienteInicio < 0 ? history.Count : siguienteInicio);
            }
            // Size = 1 is required if the cache has a SizeLimit. Sliding expiration means 2 hours
            // of inactivity drops the session.
            _cache.Set(key, history, new MemoryCacheEntryOptions
            {
                SlidingExpiration = TimeSpan.FromHours(2),
                Size = 1,
            });
        }
    }

    private static string Key(string alias, string usuario, string sessionId)
        => $"ralbetia:{alias}:{usuario}:{sessionId}";
}
