/*
 * Holds one event: a Fecha, a Tipo, a Usuario and a Detalle. Clase is nullable and unset by
 * default.
 */
namespace QuataTia.DTOs.Implementaciones;

public class ImplementacionEventoDTO
{
    public string? Clase { get; set; }
    public string Detalle { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public int Numero { get; set; }
    public string Tipo { get; set; } = string.Empty;
    public string Usuario { get; set; } = string.Empty;
}
