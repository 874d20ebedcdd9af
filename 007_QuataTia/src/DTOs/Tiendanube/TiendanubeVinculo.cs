namespace QuataTia.DTOs.Tiendanube;

public enum TiendanubeVinculo
{
}
