/*
 * Option sets that the article editor fills its choices from, sent with the shared response
 * fields. Most lists hold ArticuloABMOpcionDTO entries. Every list starts empty, so a set that was
 * not loaded shows up as an empty list rather than null.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Articulos;

public class ArticuloABMLookupsDTO : ResponseModelDTO
{
    /// <summary>
    /// AlicuotasIva holds plain decimals, not option entries with a number and a name.
    /// </summary>
    public List<decimal> AlicuotasIva { get; set; } = new();
    public List<ArticuloABMOpcionDTO> Categorias { get; set; } = new();
    public List<ArticuloABMOpcionDTO> ListasPrecio { get; set; } = new();
    public List<ArticuloABMOpcionDTO> Marcas { get; set; } = new();
    public List<ArticuloABMOpcionDTO> Modelos { get; set; } = new();
    /// <summary>
    /// ModelosConAplicacion is a list of bare ints next to Modelos, so matching it against model
    /// options goes by Numero.
    /// </summary>
    public List<int> ModelosConAplicacion { get; set; } = new();
    public List<ArticuloABMOpcionDTO> Monedas { get; set; } = new();
    public List<ArticuloABMOpcionDTO> Perfiles { get; set; } = new();
    public List<ArticuloABMOpcionDTO> Presentaciones { get; set; } = new();
    public List<ArticuloABMOpcionDTO> Procesos { get; set; } = new();
    public List<ArticuloABMOpcionDTO> Proveedores { get; set; } = new();
    public List<ArticuloABMOpcionDTO> Rubros { get; set; } = new();
    public List<ArticuloABMOpcionDTO> Subrubros { get; set; } = new();
    public List<ArticuloABMOpcionDTO> TiposContables { get; set; } = new();
    /// <summary>
    /// TiposFamilia uses its own type, which adds SinDestino and Bidireccional flags that the
    /// generic option lacks.
    /// </summary>
    public List<ArticuloABMTipoFamiliaDTO> TiposFamilia { get; set; } = new();
    public List<ArticuloABMOpcionDTO> TiposProducto { get; set; } = new();
    public List<ArticuloABMOpcionDTO> Ubicaciones { get; set; } = new();
    public List<ArticuloABMOpcionDTO> Unidades { get; set; } = new();
}
