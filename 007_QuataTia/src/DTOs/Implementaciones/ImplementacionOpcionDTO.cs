/*
 * Holds Clave, Nombre and Detalle strings, each defaulting to empty.
 */
namespace QuataTia.DTOs.Implementaciones;

public class ImplementacionOpcionDTO
{
    public string Clave { get; set; } = string.Empty;
    public string Detalle { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
}
