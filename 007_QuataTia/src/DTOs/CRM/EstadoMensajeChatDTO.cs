namespace QuataTia.DTOs.CRM;

public class EstadoMensajeChatDTO
{
}
