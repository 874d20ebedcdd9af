/*
 * Pairs an article code with its description, both starting empty.
 */
namespace QuataTia.DTOs.Articulos;

public class ArticuloABMAccesorioDTO
{
    public string Codart { get; set; } = string.Empty;
    public string Descri { get; set; } = string.Empty;
}
