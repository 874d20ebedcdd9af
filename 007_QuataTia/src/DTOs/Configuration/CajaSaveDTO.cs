/*
 * Save payload for a caja. Cuenta is a single string here, whereas CajaListDTO exposes a list of
 * them.
 */
namespace QuataTia.DTOs.Configuration;

public class CajaSaveDTO
{
    public string Cuenta { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public short Numero { get; set; }
    public short Unineg { get; set; }
}
