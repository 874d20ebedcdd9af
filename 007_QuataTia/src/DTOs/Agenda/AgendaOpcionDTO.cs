/*
 * Numbered option. Unlike most lists here, Integrantes is nullable and has no initializer, so
 * readers must handle null.
 */
namespace QuataTia.DTOs.Agenda;

public class AgendaOpcionDTO
{
    public int Numero { get; set; }
    public string? Nombre { get; set; }
    public string? Mail { get; set; }
    public List<int>? Integrantes { get; set; }
}
