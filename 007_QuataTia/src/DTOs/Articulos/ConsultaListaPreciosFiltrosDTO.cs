namespace QuataTia.DTOs.Articulos;

public class ConsultaListaPreciosFiltrosDTO
{
    public int? Cliente { get; set; }
    public int? Deposito { get; set; }
    public DateTime? Fecha { get; set; }
    public short ListaPrecios { get; set; }
    public short Moneda { get; set; }
    public byte Pagina { get; set; }
    public byte Registros { get; set; }
    public bool SinExcepciones { get; set; }
    public bool SoloConStockFisico { get; set; }
    public decimal StockDisponibleCantidad { get; set; }
    public string StockDisponibleOperador { get; set; } = string.Empty;
}
