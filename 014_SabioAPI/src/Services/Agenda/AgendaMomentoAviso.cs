namespace SabioAPI.Services.Agenda;

/// <summary>
/// El momento del aviso de un recordatorio: antes de empezar, al empezar o insistiendo después.
/// </summary>
public enum AgendaMomentoAviso
{
    Previo,
    Ahora,
    Insistencia
}
