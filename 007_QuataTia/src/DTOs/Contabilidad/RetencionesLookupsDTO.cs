/*
 * Extends ResponseModelDTO with two option lists, Organismos and Tipos, each starting as an empty
 * list.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class RetencionesLookupsDTO : ResponseModelDTO
{
    public List<PercepcionOpcionDTO> Organismos { get; set; } = new();
    public List<PercepcionOpcionDTO> Tipos { get; set; } = new();
}
