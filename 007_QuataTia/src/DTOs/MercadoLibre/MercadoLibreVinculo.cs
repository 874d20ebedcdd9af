/*
 * Kinds of link. SinVinculo is zero, so a value left unset reads as SinVinculo.
 */
namespace QuataTia.DTOs.MercadoLibre;

public enum MercadoLibreVinculo
{
    SinVinculo = 0,
    PorSku = 1,
    VariantesParciales = 2,
    PorTabla = 3
}
