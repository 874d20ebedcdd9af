namespace QuataTia.DTOs.ComprobantesCon;

public class GrabarVenComErrorCampoDTO
{
}
