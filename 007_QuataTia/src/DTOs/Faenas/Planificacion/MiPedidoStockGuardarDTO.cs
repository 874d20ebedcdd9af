/*
 * Holds one stock line to save: an Articulo string, a Cantidad and a DiaEntrega short.
 */
namespace QuataTia.DTOs.Faenas.Planificacion;

public class MiPedidoStockGuardarDTO
{
    public string Articulo { get; set; } = string.Empty;
    public int Cantidad { get; set; }
    public short DiaEntrega { get; set; }
}
