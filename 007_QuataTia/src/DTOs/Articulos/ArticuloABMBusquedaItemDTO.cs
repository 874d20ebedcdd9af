namespace QuataTia.DTOs.Articulos;

public class ArticuloABMBusquedaItemDTO
{
    public int Cantbult { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public int Cosrep { get; set; }
    public string Desc { get; set; } = string.Empty;
    public string Descri { get; set; } = string.Empty;
    public bool Esbulto { get; set; }
    public bool Escomp { get; set; }
    public decimal Iva { get; set; }
    public string Lugar { get; set; } = string.Empty;
    public string Marca { get; set; } = string.Empty;
    public string Modelo { get; set; } = string.Empty;
    public int Prelis { get; set; }
    public int Rubro { get; set; }
    public string Subrub { get; set; } = string.Empty;
    public string Tippro { get; set; } = string.Empty;
}
