/*
 * Catalogs for own checks, listing checkbooks and check states, both empty by default.
 */
namespace QuataTia.DTOs.Tesoreria;

public class ChequesPropiosCatalogosDTO
{
    public List<ChequeraItemDTO> Chequeras { get; set; } = new();
    public List<EstadoChequeItemDTO> Estados { get; set; } = new();
}
