/*
 * Result of applying article changes: the counts Modificados, Omitidos and SinFilaEnLista, a
 * Mensaje, rows grouped in FilasDeLista, and a Version that is null when none is given.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Articulos.ActualizarArticulos;

public class ActualizarArticulosAplicarDTO : ResponseModelDTO
{
    public List<ActualizarArticulosFilasPorVigenciaDTO> FilasDeLista { get; set; } = new();
    public string Mensaje { get; set; } = string.Empty;
    public int Modificados { get; set; }
    public int Omitidos { get; set; }
    public int SinFilaEnLista { get; set; }
    public int? Version { get; set; }
}
