namespace QuataTia.DTOs.WhatsApp;

public class ZernioNumeroDTO
{
}
