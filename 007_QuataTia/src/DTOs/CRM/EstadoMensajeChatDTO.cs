/*
 * Status update for the chat messages listed in Ids; EstadoEntrega and ErrorEntrega are nullable,
 * while Reaccion defaults to empty.
 */
namespace QuataTia.DTOs.CRM;

public class EstadoMensajeChatDTO
{
    public string? ErrorEntrega { get; set; }
    public string? EstadoEntrega { get; set; }
    public List<string> Ids { get; set; } = new();
    public string Reaccion { get; set; } = string.Empty;
}
