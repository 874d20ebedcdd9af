namespace QuataTia.DTOs.Tiendanube;

public enum TiendanubePedidoEnErp
{
}
