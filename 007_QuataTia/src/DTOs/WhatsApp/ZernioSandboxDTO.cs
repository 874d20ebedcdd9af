namespace QuataTia.DTOs.WhatsApp;

public class ZernioSandboxDTO
{
}
