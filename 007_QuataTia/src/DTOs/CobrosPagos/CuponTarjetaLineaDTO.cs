namespace QuataTia.DTOs.CobrosPagos;

public class CuponTarjetaLineaDTO
{
}
