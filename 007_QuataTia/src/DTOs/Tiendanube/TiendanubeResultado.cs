namespace QuataTia.DTOs.Tiendanube;

public enum TiendanubeResultado
{
}
