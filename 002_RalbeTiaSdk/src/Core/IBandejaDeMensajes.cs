namespace RalbeTia.Sdk.Core;

/// <summary>
/// Mensajes que llegan mientras el turno corre (lo que el usuario escribe de más, avisos del
/// sistema). El bucle del agente los toma entre vuelta y vuelta y los suma a la charla.
/// </summary>
public interface IBandejaDeMensajes
{
    /// <summary>Saca y devuelve, en orden de llegada, los mensajes que esperan; vacío si no hay.</summary>
    IReadOnlyList<MensajeEntrante> Tomar();
}
