namespace QuataTia.DTOs.WhatsApp;

public class ZernioWebhookComentarioDTO
{
}
