namespace QuataTia.DTOs.Faenas.Planificacion;

public class StockSemanalGuardarRequestDTO
{
    public string Filas { get; set; } = string.Empty;
    public int Semana { get; set; }
}
