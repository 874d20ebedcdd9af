namespace QuataTia.DTOs.Tiendanube;

public class TiendanubeOpcionDTO
{
}
