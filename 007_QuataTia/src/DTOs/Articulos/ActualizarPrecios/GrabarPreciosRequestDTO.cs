/*
 * Request to save prices: filters, edited items and codes, bulk operations, an optional
 * FechaVigencia and a target ListaGrabacion.
 */
namespace QuataTia.DTOs.Articulos.ActualizarPrecios;

public class GrabarPreciosRequestDTO
{
    public int ArtCosto { get; set; }
    public decimal? AumentoMasivoPorcentaje { get; set; }
    public string CodigoCasoUso { get; set; } = string.Empty;
    public List<string> CodigosEditadosAMano { get; set; } = new();
    public DateTime? FechaVigencia { get; set; }
    /// <summary>
    /// Filtros has no initializer, so it is null unless supplied. Items and OperacionesMasivas are
    /// declared nullable yet start as empty lists.
    /// </summary>
    public ActualizarPreciosFiltrosDTO Filtros { get; set; }
    public List<ArticuloPrecioItemDTO>? Items { get; set; } = new();
    public short? ListaGrabacion { get; set; }
    public string Obsolmedornes { get; set; } = string.Empty;
    public List<ActualizarPreciosOpMasivaDTO>? OperacionesMasivas { get; set; } = new();
    public bool UsaListaLectura { get; set; }
}
