/*
 * Salesperson filter with Codigos and Reales strings, both empty by default.
 */
namespace QuataTia.DTOs.TiendaAgent;

public class TiendaVendedorFiltroDTO
{
    public string Codigos { get; set; } = string.Empty;
    public string Reales { get; set; } = string.Empty;
}
