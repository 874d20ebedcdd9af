/*
 * Bundles the edited FaenaOrigenHuecoDTO entries with their integer week number.
 */
namespace QuataTia.DTOs.Faenas.Pedidos;

public class FaenaOrigenesGuardarRequestDTO
{
    public List<FaenaOrigenHuecoDTO> Origenes { get; set; } = new();
    public int Semana { get; set; }
}
