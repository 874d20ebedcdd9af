namespace QuataTia.DTOs.WhatsApp;

public class ZernioMensajeDTO
{
}
