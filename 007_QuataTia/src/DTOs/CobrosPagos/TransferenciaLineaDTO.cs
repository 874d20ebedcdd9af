namespace QuataTia.DTOs.CobrosPagos;

public class TransferenciaLineaDTO
{
}
