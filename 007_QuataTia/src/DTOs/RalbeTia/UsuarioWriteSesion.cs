namespace QuataTia.DTOs.RalbeTia;

/// <summary>
/// La sesión y el turno activos del circuito de usuarios y sus pantallas, juntos en un solo valor
/// (como <see cref="MaestroWriteSesion"/>).
/// </summary>
/// <param name="SessionId">El id de la conversación, del lado de la pantalla.</param>
/// <param name="TurnId">El turno que va con este pedido.</param>
/// <param name="Usuario">Quién lo pide.</param>
public record struct UsuarioWriteSesion(
    string SessionId,
    string TurnId,
    string Usuario);
