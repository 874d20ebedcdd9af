namespace SabioAPI.Services.Agenda;

/// <summary>Por qué el proveedor no dio los tokens: nada, algo pasajero, algo que pide volver a conectar a mano, un permiso revocado u otra cosa.</summary>
public enum AgendaOAuthRechazo
{
    Ninguno,
    Pasajero,
    PorMano,
    Revocado,
    Otro,
}
