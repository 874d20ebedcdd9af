namespace QuataTia.DTOs.WhatsAppIA;

public class WiaEnvioDTO
{
}
