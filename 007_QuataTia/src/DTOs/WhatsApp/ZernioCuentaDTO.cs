namespace QuataTia.DTOs.WhatsApp;

public class ZernioCuentaDTO
{
}
