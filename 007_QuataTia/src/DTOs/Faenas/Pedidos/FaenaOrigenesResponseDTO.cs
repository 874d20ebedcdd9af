/*
 * Holds, for one week, the pending FaenaOrigenHuecoDTO gaps and the DiasFaena values. Both lists
 * start empty.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Faenas.Pedidos;

public class FaenaOrigenesResponseDTO : ResponseModelDTO
{
    public List<short> DiasFaena { get; set; } = new();
    public List<FaenaOrigenHuecoDTO> OrigenesPendientes { get; set; } = new();
    public int Semana { get; set; }
}
