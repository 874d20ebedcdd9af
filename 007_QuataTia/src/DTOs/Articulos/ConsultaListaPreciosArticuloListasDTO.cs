/*
 * Groups the per-list price rows for one article code with a Moneda number.
 */
namespace QuataTia.DTOs.Articulos;

public class ConsultaListaPreciosArticuloListasDTO
{
    public string CodArt { get; set; } = string.Empty;
    public List<ConsultaListaPreciosListaItemDTO> Listas { get; set; } = new();
    public short Moneda { get; set; }
}
