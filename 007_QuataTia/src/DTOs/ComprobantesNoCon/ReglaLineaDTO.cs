namespace QuataTia.DTOs.ComprobantesNoCon;

public class ReglaLineaDTO
{
}
