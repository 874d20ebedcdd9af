using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Faenas.Pedidos;

public class CronogramaBocaResponseDTO : ResponseModelDTO
{
    public string Calidad { get; set; } = string.Empty;
    public string Celdas { get; set; } = string.Empty;
    public int Cuenta { get; set; }
    public bool EsPropio { get; set; }
    public string FormasObligatorias { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
}
