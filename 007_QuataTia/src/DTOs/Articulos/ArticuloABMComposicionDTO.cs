/*
 * Wraps the component rows with one EsFactorDeConversion flag for the whole composition.
 */
namespace QuataTia.DTOs.Articulos;

public class ArticuloABMComposicionDTO
{
    public List<ArticuloABMComponenteEdicionDTO> Componentes { get; set; } = new();
    public bool EsFactorDeConversion { get; set; }
}
