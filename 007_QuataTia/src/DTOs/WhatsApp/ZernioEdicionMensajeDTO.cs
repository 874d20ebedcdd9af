namespace QuataTia.DTOs.WhatsApp;

public class ZernioEdicionMensajeDTO
{
}
