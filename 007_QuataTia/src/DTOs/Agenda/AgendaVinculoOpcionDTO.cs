/*
 * Selectable link option. Its Tipo is a short, unlike the typed Tipo of AgendaVinculoItemDTO.
 */
namespace QuataTia.DTOs.Agenda;

public class AgendaVinculoOpcionDTO
{
    public string Extra { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
    public short Tipo { get; set; }
}
