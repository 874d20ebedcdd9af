namespace QuataTia.DTOs.Cubos;

public class CuboEnvioEstadoDTO
{

}
