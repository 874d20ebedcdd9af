namespace QuataTia.DTOs.WhatsApp;

public class ZernioWebhookReaccionDTO
{
}
