namespace QuataTia.DTOs.Agenda;

public class AgendaPendientesDTO
{
    public bool Habilitada { get; set; }
    public string Pendientes { get; set; } = string.Empty;
}
