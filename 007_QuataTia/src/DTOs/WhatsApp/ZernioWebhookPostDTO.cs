namespace QuataTia.DTOs.WhatsApp;

public class ZernioWebhookPostDTO
{
}
