/*
 * Summary response with the counts EnCero and SinFila and a Vigentes list that starts empty.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Articulos.ActualizarArticulos;

public class ActualizarArticulosListaResumenDTO : ResponseModelDTO
{
    public int EnCero { get; set; }
    public int SinFila { get; set; }
    public List<ActualizarArticulosFilasPorVigenciaDTO> Vigentes { get; set; } = new();
}
