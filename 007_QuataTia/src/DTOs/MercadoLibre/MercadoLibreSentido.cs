namespace QuataTia.DTOs.MercadoLibre;

public enum MercadoLibreSentido
{
}
