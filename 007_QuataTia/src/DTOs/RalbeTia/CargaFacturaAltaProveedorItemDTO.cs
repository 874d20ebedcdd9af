/*
 * One entry with a Numint, Nombre, Cuit and a Motivo string.
 */
namespace QuataTia.DTOs.RalbeTia;

public class CargaFacturaAltaProveedorItemDTO
{
    public string Cuit { get; set; } = string.Empty;
    public string Motivo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public int Numint { get; set; }
}
