using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Agenda;

public class AgendaDTO : ResponseModelDTO
{
    public string AvisoMail { get; set; } = string.Empty;
    public List<object> Grupos { get; set; } = new();
    public List<object> Items { get; set; } = new();
    public string MiMail { get; set; } = string.Empty;
    public bool PuedeDelegar { get; set; }
    public bool UsaCrm { get; set; }
    public int Usuario { get; set; }
    public List<object> Usuarios { get; set; } = new();
    public string WhatsAppDisponible { get; set; } = string.Empty;
    public string WhatsAppVinculado { get; set; } = string.Empty;
}
