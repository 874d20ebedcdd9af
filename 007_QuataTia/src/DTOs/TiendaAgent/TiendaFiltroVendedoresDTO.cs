/*
 * Holds a single Reales string for filtering salespeople, empty by default.
 */
namespace QuataTia.DTOs.TiendaAgent;

public class TiendaFiltroVendedoresDTO
{
    public string Reales { get; set; } = string.Empty;
}
