/*
 * A card option with a number, a type, a description and a CuentaContable that may be null.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class TarjetaOpcionDTO
{
    public string? CuentaContable { get; set; }
    public string Descripcion { get; set; } = string.Empty;
    public int Numero { get; set; }
    public short Tipo { get; set; }
}
