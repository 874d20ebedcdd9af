/*
 * Extends ResponseModelDTO with one cube's configuration, its designs and revisions, and an ExitOk
 * flag; Cubo has no initializer and starts null.
 */
using QuataTia.DTOs.DTOModels;
namespace QuataTia.DTOs.Cubos;

public class CuboAdminDetalleDTO : ResponseModelDTO
{
    public CuboConfigDTO Cubo { get; set; }
    public List<CuboDisenoAdminDTO> Disenos { get; set; } = new();
    public bool ExitOk { get; set; }
    public List<CuboRevisionDTO> Revisiones { get; set; } = new();
}
