namespace QuataTia.DTOs.Estadisticas.Mov;

public class EstadisticasMovOpcionDTO
{
}
