namespace QuataTia.DTOs.Comprobantes;

public class ComprobanteMailRemitenteDTO
{
}
