/*
 * The values are explicit and sparse, so default(TiendanubeResultado), which is 0, has no named
 * member.
 */
namespace QuataTia.DTOs.Tiendanube;

public enum TiendanubeResultado
{
    Error = 2,
    Omitido = 3,
    Parcial = 6,
    Ok = 7,
    EnProceso = 15,
    Atencion = 16
}
