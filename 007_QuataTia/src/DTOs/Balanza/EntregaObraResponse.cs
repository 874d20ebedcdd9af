namespace QuataTia.DTOs.Balanza;

public class EntregaObraResponse
{
}
