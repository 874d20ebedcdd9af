/*
 * Pairs a Numero with a Nombre that defaults to an empty string.
 */
namespace QuataTia.DTOs.Cuentas;

public class MovimientosCtaCteLookupDTO
{
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
}
