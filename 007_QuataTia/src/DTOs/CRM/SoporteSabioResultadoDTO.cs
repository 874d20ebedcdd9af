/*
 * Extends ResponseModelDTO with Cuenta as text and an int TicketNumero, which is 0 until set.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.CRM;

public class SoporteSabioResultadoDTO : ResponseModelDTO
{
    public string Cuenta { get; set; } = string.Empty;
    public int TicketNumero { get; set; }
}
