namespace QuataTia.DTOs.Tiendanube;

public enum TiendanubeEstado
{
}
