namespace QuataTia.DTOs.Configuration;

public class ConfiguracionSeccionDTO
{
}
