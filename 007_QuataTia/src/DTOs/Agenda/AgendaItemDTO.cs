namespace QuataTia.DTOs.Agenda;

public class AgendaItemDTO
{
}
