namespace QuataTia.DTOs.Articulos;

public class ArticuloABMListaEdicionDTO
{
    public decimal Bonifi { get; set; }
    public int Codigo { get; set; }
    public string CodigoLista { get; set; } = string.Empty;
    public decimal? Comisi { get; set; }
    public decimal Cosrep { get; set; }
    public DateTime Fecvig { get; set; }
    public decimal Iva { get; set; }
    public short Lista { get; set; }
    public string ListaNombre { get; set; } = string.Empty;
    public decimal? Maxbon { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
    public decimal Poruti { get; set; }
    public decimal Precio { get; set; }
    public decimal PrecioConIva { get; set; }
    public decimal Prelis { get; set; }
    public string Strbon { get; set; } = string.Empty;
    public string Struti { get; set; } = string.Empty;
    public string Vigencia { get; set; } = string.Empty;
}
