namespace QuataTia.DTOs.RalbeTia;

public class UsuarioIdentidadHalladaDTO
{
}
