namespace QuataTia.DTOs.Agenda;

public class AgendaVinculoItemDTO
{
}
