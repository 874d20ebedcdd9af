/*
 * One model entry with Id, Descripcion, Plantilla, Rubro and Subrubro, a Disponible flag and an
 * int TamanoMb.
 */
namespace QuataTia.DTOs.Playground;

public class PlaygroundModeloDTO
{
    public string Descripcion { get; set; } = string.Empty;
    public bool Disponible { get; set; }
    public string Id { get; set; } = string.Empty;
    public string Plantilla { get; set; } = string.Empty;
    public string Rubro { get; set; } = string.Empty;
    public string Subrubro { get; set; } = string.Empty;
    public int TamanoMb { get; set; }
}
