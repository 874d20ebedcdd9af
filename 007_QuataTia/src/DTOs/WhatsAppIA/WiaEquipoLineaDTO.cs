namespace QuataTia.DTOs.WhatsAppIA;

public class WiaEquipoLineaDTO
{
}
