namespace QuataTia.DTOs.Tiendanube;

public class TiendanubeArticuloSinPublicarDTO
{
}
