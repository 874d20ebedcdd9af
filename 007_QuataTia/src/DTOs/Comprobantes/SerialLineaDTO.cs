namespace QuataTia.DTOs.Comprobantes;

public class SerialLineaDTO
{
}
