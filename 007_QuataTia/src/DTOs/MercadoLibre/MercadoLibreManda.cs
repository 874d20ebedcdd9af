namespace QuataTia.DTOs.MercadoLibre;

public enum MercadoLibreManda
{
}
