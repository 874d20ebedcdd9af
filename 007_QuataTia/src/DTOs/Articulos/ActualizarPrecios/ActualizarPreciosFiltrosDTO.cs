/*
 * Filters and paging for the price listing. Nullable fields can be left unset, while Exacta,
 * ArticulosEspeciales, MuestraLista, MuestraStock, PageSize and Pagina always carry a value, false
 * or 0 by default.
 */
namespace QuataTia.DTOs.Articulos.ActualizarPrecios;

public class ActualizarPreciosFiltrosDTO
{
    public string? ArtDes { get; set; }
    public string? ArticuloCompuesto { get; set; }
    public int ArticulosEspeciales { get; set; }
    public string? Codigo { get; set; }
    public string? Descripcion { get; set; }
    public bool Exacta { get; set; }
    public short? ListaGrabacion { get; set; }
    public short? ListaLectura { get; set; }
    public int? Marca { get; set; }
    public int? Modelo { get; set; }
    public short MuestraLista { get; set; }
    public int MuestraStock { get; set; }
    /// <summary>
    /// PageSize and Pagina both default to 0. This type does not set whether paging starts at 0 or
    /// 1.
    /// </summary>
    public int PageSize { get; set; }
    public int Pagina { get; set; }
    public short? Perfil { get; set; }
    public int? Proveedor { get; set; }
    public short? Rubro { get; set; }
    public short? Subrubro { get; set; }
    /// <summary>
    /// SubrubroDesde and SubrubroHasta are int?, while Subrubro is short?, so their ranges differ.
    /// </summary>
    public int? SubrubroDesde { get; set; }
    public int? SubrubroHasta { get; set; }
    public short? TipoProducto { get; set; }
}
