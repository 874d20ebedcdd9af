/*
 * Pairs an integer Numero with a Nombre string that starts empty rather than null.
 */
namespace QuataTia.DTOs.Contabilidad;

public class AsientoModeloItemDTO
{
    public int Numero { get; set; }
    public string Nombre { get; set; } = string.Empty;
}
