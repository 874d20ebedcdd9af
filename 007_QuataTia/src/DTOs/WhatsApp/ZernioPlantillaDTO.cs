namespace QuataTia.DTOs.WhatsApp;

public class ZernioPlantillaDTO
{
}
