namespace QuataTia.DTOs.Implementaciones;

public class ImplementacionPiezaResultadoDTO
{
}
