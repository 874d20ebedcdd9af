/*
 * Explicit values with gaps. Nada is zero and is the default; keep the existing numbers when
 * adding members.
 */
namespace QuataTia.DTOs.MercadoLibre;

public enum MercadoLibreManda
{
    Nada = 0,
    Stock = 4,
    SoloStock = 5,
    SoloStockYPrecio = 7
}
