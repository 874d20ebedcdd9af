namespace QuataTia.DTOs.WhatsApp;

public class ZernioWebhookCuentaDTO
{
}
