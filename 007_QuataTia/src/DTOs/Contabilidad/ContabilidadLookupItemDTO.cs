/*
 * Holds a lookup item with an integer Numero and a Nombre, the same shape as AsientoModeloItemDTO.
 */
namespace QuataTia.DTOs.Contabilidad;

public class ContabilidadLookupItemDTO
{
    public int Numero { get; set; }
    public string Nombre { get; set; } = string.Empty;
}
