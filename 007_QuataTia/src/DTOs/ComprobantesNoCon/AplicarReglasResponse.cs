namespace QuataTia.DTOs.ComprobantesNoCon;

public class AplicarReglasResponse
{
}
