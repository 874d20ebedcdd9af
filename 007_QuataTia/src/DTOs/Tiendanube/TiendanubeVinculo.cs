/*
 * Three members numbered 0 to 2, so Ninguno is the default value.
 */
namespace QuataTia.DTOs.Tiendanube;

public enum TiendanubeVinculo
{
    Ninguno = 0,
    Parcial = 1,
    Todo = 2
}
