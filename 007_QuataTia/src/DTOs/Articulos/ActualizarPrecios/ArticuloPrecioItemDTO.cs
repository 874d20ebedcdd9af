namespace QuataTia.DTOs.Articulos.ActualizarPrecios;

public class ArticuloPrecioItemDTO
{
}
