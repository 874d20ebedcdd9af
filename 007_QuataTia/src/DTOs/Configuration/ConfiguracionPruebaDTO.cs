namespace QuataTia.DTOs.Configuration;

public class ConfiguracionPruebaDTO
{
}
