namespace SabioAPI.RalbeTia.Conversacional;

/// <summary>
/// Resultado de un turno conversacional del agente servidor-manejado.
/// </summary>
/// <param name="Texto">Respuesta final al librero.</param>
/// <param name="Usd">Costo del turno en dólares.</param>
/// <param name="Fallo">
/// <c>true</c> si el modelo falló y <paramref name="Texto"/> es la reserva;
/// <c>false</c> en el camino normal.
/// </param>
public sealed record RespuestaConversacional(
    string Texto,
    decimal Usd,
    bool Fallo);
