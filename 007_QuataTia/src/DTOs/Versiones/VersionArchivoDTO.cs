namespace QuataTia.DTOs.Versiones;

public class VersionArchivoDTO
{
}
