namespace QuataTia.DTOs.Tiendanube;

public enum TiendanubeSentido
{
}
