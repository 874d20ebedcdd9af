namespace QuataTia.DTOs.WhatsApp;

public class ZernioEnvioDatosDTO
{
}
