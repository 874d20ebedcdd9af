namespace QuataTia.DTOs.Cubos;

public class CuboDetalleColumnaDTO
{
}
