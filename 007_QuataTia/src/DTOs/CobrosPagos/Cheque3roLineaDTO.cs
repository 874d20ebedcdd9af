namespace QuataTia.DTOs.CobrosPagos;

public class Cheque3roLineaDTO
{
}
