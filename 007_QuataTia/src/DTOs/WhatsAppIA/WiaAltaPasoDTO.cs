namespace QuataTia.DTOs.WhatsAppIA;

public class WiaAltaPasoDTO
{
}
