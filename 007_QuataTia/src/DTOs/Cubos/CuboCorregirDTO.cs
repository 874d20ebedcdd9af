namespace QuataTia.DTOs.Cubos;

public class CuboCorregirDTO
{
    public bool Success { get; set; }
}
