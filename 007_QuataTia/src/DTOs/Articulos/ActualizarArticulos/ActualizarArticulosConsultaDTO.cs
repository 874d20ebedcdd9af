/*
 * Query response with result rows, a separate Total count and a HayBloqueados flag.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Articulos.ActualizarArticulos;

public class ActualizarArticulosConsultaDTO : ResponseModelDTO
{
    public List<ActualizarArticulosFilaDTO> Filas { get; set; } = new();
    public bool HayBloqueados { get; set; }
    public int Total { get; set; }
}
