namespace QuataTia.DTOs.Exportaciones;

public class FiltroAplicadoDTO
{
}
