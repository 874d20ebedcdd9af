/*
 * Holds the result for one Pieza: Estado, the Hechos integer, a Conectar flag, and the Fallas and
 * Pendientes lists, which start empty.
 */
namespace QuataTia.DTOs.Implementaciones;

public class ImplementacionPiezaResultadoDTO
{
    public bool Conectar { get; set; }
    public string Estado { get; set; } = string.Empty;
    public List<string> Fallas { get; set; } = new();
    public int Hechos { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public List<string> Pendientes { get; set; } = new();
    public string Pieza { get; set; } = string.Empty;
}
