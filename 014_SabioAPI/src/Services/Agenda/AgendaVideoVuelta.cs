namespace SabioAPI.Services.Agenda;

/// <summary>
/// Resultado con Ok, Mensaje, Volver, Reenviar, Mail y Conexion.
/// </summary>
public sealed record AgendaVideoVuelta(
    bool Ok,
    string Mensaje,
    string Volver,
    string? Reenviar = null,
    bool Mail = false,
    string? Conexion = null);
