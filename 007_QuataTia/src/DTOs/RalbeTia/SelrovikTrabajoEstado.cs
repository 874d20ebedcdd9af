/*
 * Each member has an explicit number, so reordering members does not change stored or serialized
 * values.
 */
namespace QuataTia.DTOs.RalbeTia;

public enum SelrovikTrabajoEstado
{
    Corriendo = 0,
    Terminado = 1,
    Fallo = 2,
    Cancelado = 3
}
