namespace QuataTia.DTOs.MercadoLibre;

public enum MercadoLibreManda
{
    Nada = 0,
    Ninguno = 1,
    Nadie = 2,
    Ventas = 3,
    Stock = 4,
    SoloStock = 5,
    Todo = 6,
    SoloStockYPrecio = 7,
    Meli = 8,
    Nosotros = 9
}
