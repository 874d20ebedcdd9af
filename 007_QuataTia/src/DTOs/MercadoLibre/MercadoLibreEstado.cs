namespace QuataTia.DTOs.MercadoLibre;

public enum MercadoLibreEstado
{
}
