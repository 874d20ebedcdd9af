namespace QuataTia.DTOs.Faenas.Pedidos;

public class CronogramaBocaGuardarRequestDTO
{
    public int Calidad { get; set; }
    public List<object> Celdas { get; set; } = new();
    public int Cuenta { get; set; }
    public string FormasObligatorias { get; set; } = string.Empty;
}
