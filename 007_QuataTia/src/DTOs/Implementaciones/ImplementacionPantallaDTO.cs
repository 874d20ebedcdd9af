/*
 * Pairs a screen Codigo with a Nombre.
 */
namespace QuataTia.DTOs.Implementaciones;

public class ImplementacionPantallaDTO
{
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
}
