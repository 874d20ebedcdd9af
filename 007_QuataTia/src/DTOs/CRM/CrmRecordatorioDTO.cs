namespace QuataTia.DTOs.CRM;

/// <summary>
/// Un recordatorio de la agenda: para qué volver a un cliente y cuándo.
/// </summary>
public class CrmRecordatorioDTO
{
    /// <summary>Secuencial del recordatorio en la cuenta.</summary>
    public int Numero { get; set; }

    /// <summary>El ticket que habla del tema. Cero si es un aviso que no está atado a ninguna consulta.</summary>
    public int TicketNumero { get; set; }

    /// <summary>Cuándo hay que volver a la cuenta.</summary>
    public DateTime FechaHora { get; set; }

    /// <summary>Para qué se lo vuelve a escribir.</summary>
    public string Motivo { get; set; } = string.Empty;

    /// <summary>
    /// Free text with "media" as the default; this class never checks it against the numeric
    /// priorities used elsewhere in the CRM.
    /// </summary>
    public string Prioridad { get; set; } = "media";

    /// <summary>El agente al que le compete.</summary>
    public int AgenteDestino { get; set; }
    /// <summary>
    /// Display name carried beside the number so the agenda can show it without another lookup;
    /// null when it was not filled in.
    /// </summary>
    public string? AgenteDestinoNombre { get; set; }

    /// <summary>Quién lo agendó.</summary>
    public int AgenteOrigen { get; set; }
    /// <summary>
    /// Display name of the agent who scheduled it; null when it was not filled in.
    /// </summary>
    public string? AgenteOrigenNombre { get; set; }

    /// <summary>Si ya le avisaron que estaba por vencer.</summary>
    public bool Notificado { get; set; }

    /// <summary>Si ya se hizo.</summary>
    public bool Completada { get; set; }

    /// <summary>El asunto del ticket, para mostrarlo sin ir a buscarlo.</summary>
    public string? Asunto { get; set; }

    /// <summary>El nombre de la cuenta a la que se vuelve.</summary>
    public string? CuentaNombre { get; set; }

    /// <summary>Si este recordatorio se generó a partir de un ticket (vs. ser un aviso standalone).</summary>
    public bool EsDeTicket => TicketNumero > 0;

    /// <summary>Si todavía está vigente (la fecha aún no pasó).</summary>
    public bool EstaVigente => FechaHora > DateTime.Now;
}
