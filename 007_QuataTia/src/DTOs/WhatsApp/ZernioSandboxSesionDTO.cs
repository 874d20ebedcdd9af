namespace QuataTia.DTOs.WhatsApp;

public class ZernioSandboxSesionDTO
{
}
