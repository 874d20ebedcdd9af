/*
 * Price list options for a comprobante's header and for its lines, with a default list number.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Comprobantes;

public class ListasPreciosComprobanteDTO : ResponseModelDTO
{
    public List<ListaPrecioOpcionDTO> Cabecera { get; set; } = new();
    public short PorDefecto { get; set; }
    public List<ListaPrecioOpcionDTO> Renglon { get; set; } = new();
}
