namespace QuataTia.DTOs.Agenda;

public class AgendaGuardarRequestDTO
{
}
