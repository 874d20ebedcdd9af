/*
 * Extends ResponseModelDTO with a Nombre, a Numero and Renglones for an asiento model.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class AsientoModeloDetalleDTO : ResponseModelDTO
{
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
    public List<AsientoModeloRenglonDTO> Renglones { get; set; } = new();
}
