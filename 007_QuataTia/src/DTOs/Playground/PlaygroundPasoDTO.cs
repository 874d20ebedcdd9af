/*
 * One step with Id, Titulo, Estado and Detalle. Inicio, Fin and Porcentaje are optional and stay
 * null when unset.
 */
namespace QuataTia.DTOs.Playground;

public class PlaygroundPasoDTO
{
    public string Detalle { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public DateTime? Fin { get; set; }
    public string Id { get; set; } = string.Empty;
    public DateTime? Inicio { get; set; }
    public int? Porcentaje { get; set; }
    public string Titulo { get; set; } = string.Empty;
}
