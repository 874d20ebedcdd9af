/*
 * Connection states. SinConfigurar is zero, so a value left unset reads as SinConfigurar.
 */
namespace QuataTia.DTOs.MercadoLibre;

public enum MercadoLibreEstado
{
    SinConfigurar = 0,
    Desconectada = 1,
    Conectada = 2,
    PermisoRevocado = 3
}
