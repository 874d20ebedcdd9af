namespace QuataTia.DTOs.Tiendanube;

public class TiendanubePedidoRenglonDTO
{
}
