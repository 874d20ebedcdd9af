/*
 * Request that carries Contenido text and a date range from Desde to Hasta.
 */
namespace QuataTia.DTOs.Impuestos;

public class ImpuestosConciliarRequestDTO
{
    public string Contenido { get; set; } = string.Empty;
    public DateTime Desde { get; set; }
    public DateTime Hasta { get; set; }
}
