namespace QuataTia.DTOs.CRM;

/// <summary>
/// Mail del Planner (Micro-CRM 2.54).
/// </summary>
public static class CrmPlannerMail
{
    /// <summary>Limite generoso del v1: si asoma fatiga se achica en config sin codigo.</summary>
    public const int MaxTareas = 10;
    /// <summary>
    /// Cap on steps in a planner mail, next to the task cap.
    /// </summary>
    public const int MaxPasos = 15;
}

public enum CrmLogNivel
{
    Info = 0,
    Warning = 1,
    Error = 2,
    Critical = 3,
    Desconocido = 4
}

/// <summary>Tipo de una notificación generada por una Alerta CRM (dedupe).</summary>
public enum CrmSeguimientoMotivo
{
    /// <summary>
    /// Numbering starts at 1, so 0 is not a valid reason.
    /// </summary>
    TeEspera = 1,
    ParaCerrar = 2,
    SinRespuesta = 3
}

/// <summary>Bandeja de aprobación Selrovik por rol (2.63.5): el ticket pasa por la cola de
/// QUIENES SUPERVISAN (ahí se revisa y se descarta o ajusta, sin tocar GestionSabio);
/// recién al crear, la redacción baja al buzón del vendedor que lo pidió.</summary>
public enum SelrovikTicketEstado
{
    /// <summary>
    /// Only Creado passes the ticket on to the seller who asked for it.
    /// </summary>
    Pendiente = 0,
    Creado = 1,
    Descartado = 2
}

/// <summary>Límites de adjuntos en tickets de Selrovik. La validación vive en el server
/// (es quien le pone nombre a los archivos que recibe): acá el límite es un único número,
/// duplicado a propósito en WASM para mostrar mensajes sin viaje al server.</summary>
public static class SelrovikTicketReglas
{
    /// <summary>Tope de la descripción: el campo va a caber en un adjunto de mail.</summary>
    public const int MaxDescripcion = 1024;

    /// <summary>Un adjunto de mail ronda los 20 MB: con 15 MB por archivo y el total abajo
    /// entran dos capturas chicas y queda margen para la estructura MIME.</summary>
    public const long MaxBytesArchivo = 15 * 1024 * 1024;

    /// <summary>Total de todos los archivos juntos de un ticket.</summary>
    public const long MaxBytesArchivos = MaxBytesArchivo;
}
