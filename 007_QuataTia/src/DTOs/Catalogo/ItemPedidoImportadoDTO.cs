/*
 * Per-line import outcome holding the parsed code and quantity, the article code found, its
 * description, an EstadoImportacion value, the search method, a message and the available stock as
 * a decimal; CodartEncontrado stays empty when unset.
 */
namespace QuataTia.DTOs.Catalogo;

public class ItemPedidoImportadoDTO
{
    public int CantidadParsed { get; set; }
    public string CodartEncontrado { get; set; } = string.Empty;
    public string CodigoParsed { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public EstadoImportacion Estado { get; set; }
    public string Mensaje { get; set; } = string.Empty;
    public string MetodoBusqueda { get; set; } = string.Empty;
    public decimal StockDisponible { get; set; }
}
