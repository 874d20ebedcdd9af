/*
 * Identifies an entry by PuntoVenta, Numero and a short TipoAfip.
 */
namespace QuataTia.DTOs.RalbeTia;

public class CargaFacturaAsociadoDTO
{
    public int Numero { get; set; }
    public int PuntoVenta { get; set; }
    public short TipoAfip { get; set; }
}
