namespace QuataTia.DTOs.CobrosPagos;

public class DescuentoCobranzaReglaDTO
{
}
