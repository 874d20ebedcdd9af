/*
 * Wraps a list of MovPreciosItemDTO rows, empty by default.
 */
namespace QuataTia.DTOs.Importaciones;

public class MovPreciosListadoDTO
{
    public List<MovPreciosItemDTO> Items { get; set; } = new();
}
