using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.CRM;

public class SoporteSabioResultadoDTO : ResponseModelDTO
{
    public int Cuenta { get; set; }
    public int TicketNumero { get; set; }
}
