namespace QuataTia.DTOs.MercadoLibre;

public enum MercadoLibreResultado
{
}
