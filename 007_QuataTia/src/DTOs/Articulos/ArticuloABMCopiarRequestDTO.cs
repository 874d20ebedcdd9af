/*
 * Request to copy an article from CodigoOrigen to CodigoNuevo, with flags for composition and
 * images; UseCaseCodigo may be null.
 */
namespace QuataTia.DTOs.Articulos;

public class ArticuloABMCopiarRequestDTO
{
    public string CodigoNuevo { get; set; } = string.Empty;
    public string CodigoOrigen { get; set; } = string.Empty;
    public bool CopiarComposicion { get; set; }
    public bool CopiarImagenes { get; set; }
    public string? UseCaseCodigo { get; set; }
}
