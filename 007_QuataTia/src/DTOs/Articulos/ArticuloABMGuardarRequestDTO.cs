/*
 * Save request around one article card; Ficha starts null, and CodigoOriginal and UseCaseCodigo
 * are optional.
 */
namespace QuataTia.DTOs.Articulos;

public class ArticuloABMGuardarRequestDTO
{
    public string ClaveBloqueo { get; set; } = string.Empty;
    public string? CodigoOriginal { get; set; }
    public ArticuloABMFichaDTO Ficha { get; set; }
    public string Operacion { get; set; } = string.Empty;
    public string? UseCaseCodigo { get; set; }
}
