/*
 * One connection row with Nombre, Servicio, Acceso, ParaQue, an Estado with its Mensaje, and
 * ProbadoEl. ProbadoEl is not nullable, so it holds DateTime.MinValue when unset.
 */
namespace QuataTia.DTOs.Impuestos;

public class ImpuestosConexionDTO
{
    public string Acceso { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public string Mensaje { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string ParaQue { get; set; } = string.Empty;
    public DateTime ProbadoEl { get; set; }
    public string Servicio { get; set; } = string.Empty;
}
