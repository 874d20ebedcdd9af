namespace QuataTia.DTOs.CobrosPagos;

public class AplicacionLineaDTO
{
}
