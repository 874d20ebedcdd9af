namespace RalbeTia.Sdk.Tools;

/// <summary>
/// Elecciones que el agente le pide a la persona y espera: una punta abre la pregunta y espera,
/// la otra (el endpoint, WhatsApp…) la responde. También recuerda, para el turno siguiente, lo
/// confirmado por otro canal.
/// </summary>
public interface IEleccionPendiente
{
    /// <summary>Deja abierta la elección <paramref name="id"/> de esa sesión y ese usuario.</summary>
    void Abrir(string id, string sesion, string usuario, IReadOnlyCollection<string> opcionesValidas, int minimo, int maximo);

    /// <summary>Espera la respuesta hasta <paramref name="espera"/>; null si no llegó.</summary>
    Task<RespuestaEleccion?> EsperarAsync(string id, TimeSpan espera, CancellationToken cancellationToken);

    /// <summary>Responde con las opciones elegidas; false si no hay tal elección o no es de ese usuario.</summary>
    bool Responder(string id, string usuario, IReadOnlyList<string> opcionIds);

    /// <summary>Responde con texto libre en lugar de una opción.</summary>
    bool ResponderTexto(string id, string usuario, string texto);

    /// <summary>Recuerda que la persona confirmó <paramref name="clave"/> por otro canal.</summary>
    void ConfirmarPorOtroCanal(string sesion, string usuario, string clave);

    /// <summary>Toma (una sola vez) una confirmación recordada de esa sesión, usuario y clave.</summary>
    bool ConsumirResuelta(string sesion, string usuario, string clave);
}
