/*
 * Request form of a send: configuration plus design number, without the status object.
 */
namespace QuataTia.DTOs.Cubos;

public class CuboEnvioRequestDTO
{
    public CuboEnvioConfigDTO Config { get; set; } = new();
    public int Diseno { get; set; }
}
