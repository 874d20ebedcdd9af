/*
 * Extends ResponseModelDTO with cube summaries, templates, a message and an ExitOk flag; both
 * lists start empty.
 */
using QuataTia.DTOs.DTOModels;
namespace QuataTia.DTOs.Cubos;

public class CubosAdminDTO : ResponseModelDTO
{
    public List<CuboAdminResumenDTO> Cubos { get; set; } = new();
    public bool ExitOk { get; set; }
    public string Mensaje { get; set; } = string.Empty;
    public List<CuboPlantillaDTO> Plantillas { get; set; } = new();
}
