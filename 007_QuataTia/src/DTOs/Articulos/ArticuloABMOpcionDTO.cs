namespace QuataTia.DTOs.Articulos;

public class ArticuloABMOpcionDTO
{
}
