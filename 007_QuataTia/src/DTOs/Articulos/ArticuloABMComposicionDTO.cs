namespace QuataTia.DTOs.Articulos;

public class ArticuloABMComposicionDTO
{
    public string Componentes { get; set; } = string.Empty;
    public bool EsFactorDeConversion { get; set; }
}
