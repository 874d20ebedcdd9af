using System.Collections.Concurrent;

namespace SabioAPI.Services.WhatsApp;

/// <summary>
/// Los números del recordatorio: cuándo llegó el último evento de cada conexión, cuándo procesó el
/// último mensaje, cuántos mensajes tiene en espera y desde cuándo lleva desconectado.
///
/// Caen a cero con cada reinicio, a propósito: son estado vivo de la app. Lo que sí sobrevive a un
/// reinicio son los mensajes en espera, porque esos están en disco.
/// </summary>
public class ZernioHealthState : IZernioHealthState
{
    private readonly IZernioEventosStore _eventos;
    private readonly ConcurrentDictionary<string, DateTime> _ultimoEvento;
    private readonly ConcurrentDictionary<string, DateTime> _ultimoMensaje;
    private readonly ConcurrentDictionary<string, DateTime> _desconectadas;

    public ZernioHealthState(IZernioEventosStore eventos)
    {
        this._eventos = eventos;
        // The OrdinalIgnoreCase comparer is redundant with Clave's lowercasing, but it also covers
        // any key added without Clave.
        _ultimoEvento = new(StringComparer.OrdinalIgnoreCase);
        _ultimoMensaje = new(StringComparer.OrdinalIgnoreCase);
        _desconectadas = new(StringComparer.OrdinalIgnoreCase);
    }

    public DateTime? UltimoEventoWebhookUtc(string alias)
        => _ultimoEvento.TryGetValue(Clave(alias), out var t) ? t : null;

    public DateTime? UltimoMensajeUtc(string alias)
        => _ultimoMensaje.TryGetValue(Clave(alias), out var t) ? t : null;

    /// <summary>
    /// This one is not kept in memory: it is read from disk on every call, which is why it survives
    /// restarts.
    /// </summary>
    public int MensajesEnEspera(string alias) => this._eventos.CantidadPendientes(alias);

    public DateTime? DesconectadaDesdeUtc(string alias)
        => _desconectadas.TryGetValue(Clave(alias), out var t) ? t : null;

    public void RegistrarEventoWebhook(string alias) => _ultimoEvento[Clave(alias)] = DateTime.UtcNow;

    public void RegistrarMensajeProcesado(string alias)
    {
        _ultimoMensaje[Clave(alias)] = DateTime.UtcNow;
        // Any processed message ends the disconnected state, so the next RegistrarDesconexion
        // starts a fresh count.
        _desconectadas.TryRemove(Clave(alias), out _);
    }

    /// <summary>
    /// TryAdd keeps the first time; repeated disconnection reports do not reset how long it has
    /// been down.
    /// </summary>
    public void RegistrarDesconexion(string alias) => _desconectadas.TryAdd(Clave(alias), DateTime.UtcNow);

    /// <summary>
    /// Las claves se comparan sin distinguir mayúsculas: Zernio no garantiza la capitalización del alias
    /// entre el webhook y la API, y si no, un mismo número aparecería como dos conexiones en el recordatorio.
    /// </summary>
    private static string Clave(string alias) => alias.Trim().ToLowerInvariant();
}
