namespace QuataTia.DTOs.CRM;

public class CrmLineaTiempoDTO
{
    public List<string> Avisos { get; set; } = new();
    public bool Cuenta { get; set; }
    public List<object> Items { get; set; } = new();
    public bool Nombre { get; set; }
    public decimal Saldo { get; set; }
    public int TicketsAbiertos { get; set; }
    public int TicketsUltimos90Dias { get; set; }
}
