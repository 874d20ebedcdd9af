/*
 * A price list option: a number, a description and an Exclusiva flag.
 */
namespace QuataTia.DTOs.Comprobantes;

public class ListaPrecioOpcionDTO
{
    public short Numero { get; set; }
    public string Descripcion { get; set; } = string.Empty;
    public bool Exclusiva { get; set; }
}
