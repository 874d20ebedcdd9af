namespace QuataTia.DTOs.CobrosPagos;

public class ChequePropioLineaDTO
{
}
