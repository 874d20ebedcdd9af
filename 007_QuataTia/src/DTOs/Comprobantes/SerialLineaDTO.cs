/*
 * A serial line: a quantity, Nroser, and an optional new serial and text.
 */
namespace QuataTia.DTOs.Comprobantes;

public class SerialLineaDTO
{
    public decimal Cantidad { get; set; }
    public int Nroser { get; set; }
    public string? SerialNuevo { get; set; }
    public string? Texto { get; set; }
}
