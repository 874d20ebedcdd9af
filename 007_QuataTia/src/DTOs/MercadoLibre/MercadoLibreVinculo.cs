namespace QuataTia.DTOs.MercadoLibre;

public enum MercadoLibreVinculo
{
}
