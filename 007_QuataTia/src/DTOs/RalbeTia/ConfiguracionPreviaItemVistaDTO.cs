namespace QuataTia.DTOs.RalbeTia;

public class ConfiguracionPreviaItemVistaDTO
{
}
