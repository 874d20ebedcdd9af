/*
 * Response listing link options together with tracking data. ActingDtIds is a list of ints, but
 * ActingUserIds is one string, so the two are handled differently. All texts start empty.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Agenda;

public class AgendaVinculosDTO : ResponseModelDTO
{
    public List<int> ActingDtIds { get; set; } = new();
    public string ActingUserIds { get; set; } = string.Empty;
    public string MailMessageID { get; set; } = string.Empty;
    public List<AgendaVinculoOpcionDTO> Opciones { get; set; } = new();
    public bool TrackingActivo { get; set; }
    public string TrackingEmailLink { get; set; } = string.Empty;
    public string TrackingInactivoRazon { get; set; } = string.Empty;
    public string TrackingLink { get; set; } = string.Empty;
    public string UnsubscribeLink { get; set; } = string.Empty;
}
