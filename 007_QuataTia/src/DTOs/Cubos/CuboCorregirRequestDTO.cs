namespace QuataTia.DTOs.Cubos;

public class CuboCorregirRequestDTO
{
}
