namespace QuataTia.DTOs.RalbeTia;

/// <summary>
/// La sesión y el turno activos del circuito de configuración (parámetros, casos de uso), juntos en un solo valor
/// (como <see cref="MaestroWriteSesion"/>).
/// </summary>
/// <param name="SessionId">El id de la conversación, del lado de la pantalla.</param>
/// <param name="TurnId">El turno que va con este pedido.</param>
/// <param name="Usuario">Quién lo pide.</param>
public sealed record ConfiguracionWriteSesion(
    string SessionId,
    string TurnId,
    string Usuario)
{
    /// <summary>Al aplicar se le pone el turno que corresponde a la aplicación.</summary>
    public string TurnId { get; set; } = TurnId;
}
