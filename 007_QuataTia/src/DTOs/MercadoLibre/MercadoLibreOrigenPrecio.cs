namespace QuataTia.DTOs.MercadoLibre;

public enum MercadoLibreOrigenPrecio
{
}
