namespace QuataTia.DTOs.RalbeTia;

/// <summary>
/// La sesión y el turno activos del circuito de Configuración (parámetros y casos de uso),
/// juntos en un solo valor en lugar de parámetros sueltos por método.
/// </summary>
/// <param name="SessionId">El id de la conversación, del lado de la pantalla.</param>
/// <param name="TurnId">El turno que va con este pedido.</param>
/// <param name="Usuario">Quién lo pide.</param>
public readonly record struct ConfiguracionWriteSesion(
    string SessionId,
    string TurnId,
    string Usuario);
