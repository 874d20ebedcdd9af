namespace QuataTia.DTOs.Configuration;

public class ConfiguracionHistorialItemDTO
{
}
