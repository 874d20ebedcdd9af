/*
 * Key of a price list entry: a Lista number paired with its Fecvig date.
 */
namespace QuataTia.DTOs.Articulos;

public class ArticuloABMListaClaveDTO
{
    public DateTime Fecvig { get; set; }
    public short Lista { get; set; }
}
