/*
 * Timeline of one account: its name, balance, notices, ticket counts and the list of timeline
 * items.
 */
namespace QuataTia.DTOs.CRM;

public class CrmLineaTiempoDTO
{
    public List<string> Avisos { get; set; } = new();
    public int Cuenta { get; set; }
    public List<CrmLineaTiempoItemDTO> Items { get; set; } = new();
    public string Nombre { get; set; } = string.Empty;
    public decimal Saldo { get; set; }
    public int TicketsAbiertos { get; set; }
    public int TicketsUltimos90Dias { get; set; }
}
