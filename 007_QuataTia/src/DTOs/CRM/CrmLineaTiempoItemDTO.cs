/*
 * One timeline entry with a date, type and channel; the ticket, event, mail and mailbox links are
 * each null when absent.
 */
namespace QuataTia.DTOs.CRM;

public class CrmLineaTiempoItemDTO
{
    public DateTime Fecha { get; set; }
    public string Tipo { get; set; } = string.Empty;
    public string Titulo { get; set; } = string.Empty;
    public string? Detalle { get; set; }
    public string Canal { get; set; } = string.Empty;
    public int? Ticket { get; set; }
    public int? Evento { get; set; }
    public string? MailId { get; set; }
    public string? Buzon { get; set; }
}
