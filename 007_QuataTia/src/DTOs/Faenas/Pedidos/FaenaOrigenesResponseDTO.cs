namespace QuataTia.DTOs.Faenas.Pedidos;

public class FaenaOrigenesResponseDTO
{
    public List<short> DiasFaena { get; set; } = new();
    public string OrigenesPendientes { get; set; } = string.Empty;
    public int Semana { get; set; }
    public bool Success { get; set; }
}
