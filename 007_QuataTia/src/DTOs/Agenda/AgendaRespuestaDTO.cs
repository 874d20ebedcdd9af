using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Agenda;

public class AgendaRespuestaDTO : ResponseModelDTO
{
    public string Agenda { get; set; } = string.Empty;
    public string Item { get; set; } = string.Empty;
    public string Mensaje { get; set; } = string.Empty;
    public int Numeros { get; set; }
    public bool Ok { get; set; }
}
