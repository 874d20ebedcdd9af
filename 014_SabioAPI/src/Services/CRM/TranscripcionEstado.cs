namespace SabioAPI.Services.CRM;

/// <summary>
/// En qué está la transcripción de una grabación (<c>CrmPlannerGrabacionDTO.Transcripcion</c>): 0 sin empezar, 1 en curso,
/// 2 lista, 3 falló.
/// </summary>
public static class TranscripcionEstado
{
    public const int Falla = 3;
}
