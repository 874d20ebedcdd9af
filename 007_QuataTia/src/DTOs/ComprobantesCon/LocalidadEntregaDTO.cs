namespace QuataTia.DTOs.ComprobantesCon;

public class LocalidadEntregaDTO
{
}
