namespace QuataTia.DTOs.CobrosPagos;

public class CajaOpcionDTO
{
}
