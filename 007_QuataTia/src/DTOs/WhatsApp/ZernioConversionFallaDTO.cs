namespace QuataTia.DTOs.WhatsApp;

public class ZernioConversionFallaDTO
{
}
