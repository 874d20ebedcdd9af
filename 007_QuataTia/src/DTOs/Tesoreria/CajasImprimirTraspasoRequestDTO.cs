namespace QuataTia.DTOs.Tesoreria;

public class CajasImprimirTraspasoRequestDTO
{
}
