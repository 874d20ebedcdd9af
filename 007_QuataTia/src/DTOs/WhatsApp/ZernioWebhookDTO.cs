namespace QuataTia.DTOs.WhatsApp;

public class ZernioWebhookDTO
{
}
