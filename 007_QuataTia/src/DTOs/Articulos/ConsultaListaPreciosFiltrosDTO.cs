namespace QuataTia.DTOs.Articulos;

/// <summary>
/// The article filters are those of the lookups the screen reads (consulta de elementos):
/// free text, rubro, subrubro, marca, modelo and tipo de producto; zero or null means all.
/// </summary>
public class ConsultaListaPreciosFiltrosDTO
{
    public string? SearchText { get; set; }
    public short? Rubro { get; set; }
    public short? Subrubro { get; set; }
    public int? Marca { get; set; }
    public short? Modelo { get; set; }
    public short? TipoProducto { get; set; }
    public int? Cliente { get; set; }
    public short? Deposito { get; set; }
    public DateTime? Fecha { get; set; }
    public short ListaPrecios { get; set; }
    public short Moneda { get; set; }
    public int Pagina { get; set; } = 1;
    public int Registros { get; set; } = 50;
    public bool SinExcepciones { get; set; }
    public bool SoloConStockFisico { get; set; }
    public decimal StockDisponibleCantidad { get; set; }
    public string StockDisponibleOperador { get; set; } = string.Empty;
}
