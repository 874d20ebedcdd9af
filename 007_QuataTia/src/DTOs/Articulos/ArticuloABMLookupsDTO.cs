using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Articulos;

public class ArticuloABMLookupsDTO : ResponseModelDTO
{
    public decimal AlicuotasIva { get; set; }
    public string Categorias { get; set; } = string.Empty;
    public decimal ListasPrecio { get; set; }
    public string Marcas { get; set; } = string.Empty;
    public string Modelos { get; set; } = string.Empty;
    public string ModelosConAplicacion { get; set; } = string.Empty;
    public string Monedas { get; set; } = string.Empty;
    public string Perfiles { get; set; } = string.Empty;
    public string Presentaciones { get; set; } = string.Empty;
    public string Procesos { get; set; } = string.Empty;
    public string Proveedores { get; set; } = string.Empty;
    public string Rubros { get; set; } = string.Empty;
    public string Subrubros { get; set; } = string.Empty;
    public string TiposContables { get; set; } = string.Empty;
    public string TiposFamilia { get; set; } = string.Empty;
    public string TiposProducto { get; set; } = string.Empty;
    public string Ubicaciones { get; set; } = string.Empty;
    public string Unidades { get; set; } = string.Empty;
}
