namespace QuataTia.DTOs.Faenas.Pedidos;

public class CronogramaBocaResponseDTO
{
    public string Calidad { get; set; } = string.Empty;
    public string Celdas { get; set; } = string.Empty;
    public int Cuenta { get; set; }
    public bool EsPropio { get; set; }
    public string FormasObligatorias { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public bool Success { get; set; }
}
