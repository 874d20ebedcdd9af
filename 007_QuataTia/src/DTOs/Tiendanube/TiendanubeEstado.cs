/*
 * Enum members with explicit values 0 to 3; default(TiendanubeEstado) is SinAplicacion.
 */
namespace QuataTia.DTOs.Tiendanube;

public enum TiendanubeEstado
{
    SinAplicacion = 0,
    SinConectar = 1,
    Conectada = 2,
    Suspendida = 3
}
