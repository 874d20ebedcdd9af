/*
 * Lists CentrosCosto lookup items, with Success preset to true.
 */
namespace QuataTia.DTOs.Contabilidad;

public class AsientosModeloLookupsDTO
{
    public List<ContabilidadLookupItemDTO> CentrosCosto { get; set; } = new();
    public bool Success { get; set; } = true;
}
