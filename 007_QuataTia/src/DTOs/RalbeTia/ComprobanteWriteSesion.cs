namespace QuataTia.DTOs.RalbeTia;

/// <summary>
/// La sesión y el turno activos del circuito de comprobantes (tipos, cajas, circuitos), juntos en un solo valor
/// (como <see cref="MaestroWriteSesion"/>).
/// </summary>
/// <param name="SessionId">El id de la conversación, del lado de la pantalla.</param>
/// <param name="TurnId">El turno que va con este pedido.</param>
/// <param name="Usuario">Quién lo pide.</param>
public record struct ComprobanteWriteSesion(
    string SessionId,
    string TurnId,
    string Usuario);
