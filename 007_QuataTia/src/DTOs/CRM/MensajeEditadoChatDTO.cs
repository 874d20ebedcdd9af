namespace QuataTia.DTOs.CRM;

public class MensajeEditadoChatDTO
{
}
