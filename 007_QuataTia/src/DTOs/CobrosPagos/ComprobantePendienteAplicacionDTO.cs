namespace QuataTia.DTOs.CobrosPagos;

public class ComprobantePendienteAplicacionDTO
{
}
