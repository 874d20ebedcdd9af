namespace QuataTia.DTOs.WhatsApp;

public class SandboxSesionDTO
{
}
