namespace QuataTia.DTOs.Articulos.ActualizarPrecios;

public class ActualizarPreciosTotalesDTO
{
}
