/*
 * Direction values with explicit gaps. Entrada is zero and so is the default.
 */
namespace QuataTia.DTOs.MercadoLibre;

public enum MercadoLibreSentido
{
    Entrada = 0,
    Interno = 6,
    Accion = 7,
    HaciaMercadoLibre = 11
}
