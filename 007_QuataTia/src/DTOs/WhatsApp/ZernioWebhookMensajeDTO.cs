namespace QuataTia.DTOs.WhatsApp;

public class ZernioWebhookMensajeDTO
{
}
