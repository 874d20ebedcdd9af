/*
 * Filter set in which every field is nullable, so a fresh instance sets no filter. Ids are int?
 * here even where ActualizarArticulosCambiosDTO uses short? for the same names.
 */
namespace QuataTia.DTOs.Articulos.ActualizarArticulos;

public class ActualizarArticulosFiltrosDTO
{
    public int? Marca { get; set; }
    public int? Modelo { get; set; }
    public int? Perfil { get; set; }
    public int? Proveedor { get; set; }
    public int? Rubro { get; set; }
    public int? Subrubro { get; set; }
    public string? Texto { get; set; }
    public int? TipoMovimiento { get; set; }
    public int? TipoProducto { get; set; }
    public int? Ubicacion { get; set; }
}
