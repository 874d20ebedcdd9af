/*
 * Holds three text values, Clave, Detalle and Texto, each starting as an empty string rather than
 * null.
 */
namespace QuataTia.DTOs.Tiendanube;

public class TiendanubeOpcionDTO
{
    public string Clave { get; set; } = string.Empty;
    public string Detalle { get; set; } = string.Empty;
    public string Texto { get; set; } = string.Empty;
}
