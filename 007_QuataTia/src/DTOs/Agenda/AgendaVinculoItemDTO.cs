/*
 * One link entry with a typed Tipo, a short TipoCom, Id and Numero. Extra starts empty, while
 * Texto, Clave and Nombre may be null.
 */
namespace QuataTia.DTOs.Agenda;

public class AgendaVinculoItemDTO
{
    public string Extra { get; set; } = string.Empty;
    public int Id { get; set; }
    public string? Texto { get; set; }
    public AgendaVinculo Tipo { get; set; }
    public short TipoCom { get; set; }
    public string? Clave { get; set; }
    public string? Nombre { get; set; }
    public int Numero { get; set; }
}
