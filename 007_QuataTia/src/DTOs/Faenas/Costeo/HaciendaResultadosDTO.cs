namespace QuataTia.DTOs.Faenas.Costeo;

public class HaciendaResultadosDTO
{
}
