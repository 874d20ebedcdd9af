namespace QuataTia.DTOs.Faenas.Costeo;

public class SimulacionResultadoDTO
{
}
