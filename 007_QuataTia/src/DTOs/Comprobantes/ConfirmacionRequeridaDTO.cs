namespace QuataTia.DTOs.Comprobantes;

public class ConfirmacionRequeridaDTO
{
}
