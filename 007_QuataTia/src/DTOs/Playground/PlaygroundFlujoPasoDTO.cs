/*
 * One flow step given by Codigo, Nombre and Descripcion, with a long Usos counter.
 */
namespace QuataTia.DTOs.Playground;

public class PlaygroundFlujoPasoDTO
{
    public string Codigo { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public long Usos { get; set; }
}
