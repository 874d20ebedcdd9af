namespace QuataTia.DTOs.Tiendanube;

public enum TiendanubeSentido
{
    Salida = 0,
    SalienteYo = 1,
    OPC = 2,
    ErpATienda = 3,
    Una = 4,
    SabioATienda = 5,
    Envio = 6,
    Interno = 7,
    Pedidos = 8,
    ErpATn = 9,
    Entrada = 10,
    Publicaciones = 11,
    RecibioTienda = 12,
    HaciaErp = 13,
    Sistema = 14
}
