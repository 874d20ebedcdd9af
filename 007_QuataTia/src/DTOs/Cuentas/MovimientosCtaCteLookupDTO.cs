namespace QuataTia.DTOs.Cuentas;

public class MovimientosCtaCteLookupDTO
{
}
