/*
 * Three members with explicit, non-consecutive values 0, 7 and 10; any other integer has no name.
 */
namespace QuataTia.DTOs.Tiendanube;

public enum TiendanubeSentido
{
    Salida = 0,
    Interno = 7,
    Entrada = 10
}
