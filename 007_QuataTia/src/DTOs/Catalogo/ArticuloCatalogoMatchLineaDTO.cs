/*
 * Match line with a Codart, flags for EsPack, Estado and SFotoArt that default to false, and Quita
 * held as text.
 */
namespace QuataTia.DTOs.Catalogo;

public class ArticuloCatalogoMatchLineaDTO
{
    public string Codart { get; set; } = string.Empty;
    public bool EsPack { get; set; }
    public bool Estado { get; set; }
    public bool SFotoArt { get; set; }
    public string Quita { get; set; } = string.Empty;
}
