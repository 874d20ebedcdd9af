/*
 * Article filter option sets, each list created empty; Modelos and SubRubros use their own option
 * types from the Configuration namespace.
 */
using QuataTia.DTOs.Configuration;

namespace QuataTia.DTOs.Articulos;

public class FiltrosArticulosConfigDTO
{
    public List<FiltroOpcionDTO> Marcas { get; set; } = new();
    public List<FiltroModeloOpcionDTO> Modelos { get; set; } = new();
    public List<FiltroOpcionDTO> Rubros { get; set; } = new();
    public List<FiltroSubRubroOpcionDTO> SubRubros { get; set; } = new();
    public List<FiltroOpcionDTO> TiposProducto { get; set; } = new();
}
