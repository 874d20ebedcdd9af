/*
 * Print request with no fields; it carries no data beyond its type.
 */
namespace QuataTia.DTOs.Articulos;

public class ArticuloABMImprimirRequestDTO
{
}
