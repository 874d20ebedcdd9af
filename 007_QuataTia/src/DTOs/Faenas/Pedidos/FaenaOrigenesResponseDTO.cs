using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Faenas.Pedidos;

public class FaenaOrigenesResponseDTO : ResponseModelDTO
{
    public List<short> DiasFaena { get; set; } = new();
    public string OrigenesPendientes { get; set; } = string.Empty;
    public int Semana { get; set; }
}
