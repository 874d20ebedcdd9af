namespace QuataTia.DTOs.Tiendanube;

public class TiendanubeCuponDTO
{
}
