namespace QuataTia.DTOs.Cubos;

public class CuboEnvioConfigDTO
{
}
