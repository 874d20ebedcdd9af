namespace SabioAPI.Services.Agenda;

/// <summary>
/// Por qué no se pudo canjear o renovar un token: nada, algo pasajero (reintentar), algo que pide
/// que el usuario vuelva a conectar, un permiso revocado, u otra cosa.
/// </summary>
public enum AgendaOAuthRechazo
{
    Ninguno,
    Pasajero,
    PorMano,
    Revocado,
    Otro
}
