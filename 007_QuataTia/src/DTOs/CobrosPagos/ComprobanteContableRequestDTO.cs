namespace QuataTia.DTOs.CobrosPagos;

public class ComprobanteContableRequestDTO
{
}
