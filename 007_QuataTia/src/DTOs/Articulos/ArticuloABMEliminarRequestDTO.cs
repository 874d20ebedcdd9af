/*
 * Request to delete the article named by Codigo, with an optional UseCaseCodigo.
 */
namespace QuataTia.DTOs.Articulos;

public class ArticuloABMEliminarRequestDTO
{
    public string Codigo { get; set; } = string.Empty;
    public string? UseCaseCodigo { get; set; }
}
