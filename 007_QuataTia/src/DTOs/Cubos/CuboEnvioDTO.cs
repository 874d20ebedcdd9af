/*
 * Bundles a send's configuration and status with its design number; Config and Estado both start
 * as new objects, not null.
 */
namespace QuataTia.DTOs.Cubos;

public class CuboEnvioDTO
{
    public CuboEnvioConfigDTO Config { get; set; } = new();
    public int Diseno { get; set; }
    public CuboEnvioEstadoDTO Estado { get; set; } = new();
}
