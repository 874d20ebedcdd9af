/*
 * Response bundling agenda items, group and user option lists, and flags about the current user.
 * Every list and text starts non-null, so a response with no data still carries empty collections.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Agenda;

public class AgendaDTO : ResponseModelDTO
{
    public string AvisoMail { get; set; } = string.Empty;
    public List<AgendaOpcionDTO> Grupos { get; set; } = new();
    public List<AgendaItemDTO> Items { get; set; } = new();
    public string MiMail { get; set; } = string.Empty;
    public bool PuedeDelegar { get; set; }
    public bool UsaCrm { get; set; }
    public int Usuario { get; set; }
    public List<AgendaOpcionDTO> Usuarios { get; set; } = new();
    /// <summary>
    /// WhatsAppDisponible and WhatsAppVinculado are separate flags, so either can be true while the
    /// other is false.
    /// </summary>
    public bool WhatsAppDisponible { get; set; }
    public bool WhatsAppVinculado { get; set; }
}
