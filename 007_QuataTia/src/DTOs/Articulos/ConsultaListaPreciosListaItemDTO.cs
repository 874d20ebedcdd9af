/*
 * Price of an article in one list: list number and name, a Factor, and the PreNet and PreIva
 * amounts.
 */
namespace QuataTia.DTOs.Articulos;

public class ConsultaListaPreciosListaItemDTO
{
    public short NumLis { get; set; }
    public string NomLis { get; set; } = string.Empty;
    public decimal Factor { get; set; }
    public decimal PreNet { get; set; }
    public decimal PreIva { get; set; }
}
