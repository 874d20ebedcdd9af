/*
 * Holds IVA summary rows plus a TipoIva string.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class LibroIvaResumenDTO : ResponseModelDTO
{
    public List<LibroIvaResumenFilaDTO> Filas { get; set; } = new();
    public string TipoIva { get; set; } = string.Empty;
}
