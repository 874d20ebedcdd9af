/*
 * Family type option for the lookups, with SinDestino and Bidireccional both defaulting to false.
 */
namespace QuataTia.DTOs.Articulos;

public class ArticuloABMTipoFamiliaDTO
{
    public short Numero { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public bool SinDestino { get; set; }
    public bool Bidireccional { get; set; }
}
