namespace QuataTia.DTOs.WhatsApp;

public class ZernioWebhookErrorDTO
{
}
