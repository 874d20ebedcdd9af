/*
 * Nombre starts null; Renglones starts as an empty list of AsientoModeloRenglonRequestDTO.
 */
namespace QuataTia.DTOs.Contabilidad;

public class AsientoModeloGrabarRequestDTO
{
    public string? Nombre { get; set; }
    public int Numero { get; set; }
    public List<AsientoModeloRenglonRequestDTO> Renglones { get; set; } = new();
}
