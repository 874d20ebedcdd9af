/*
 * One row of the paged listing in ObtenerArticulosABMResponseDTO, with MarcaNombre and RubroNombre
 * already resolved to names.
 */
namespace QuataTia.DTOs.Articulos;

public class ArticuloABMListadoItemDTO
{
    public decimal AlicuotaIva { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public string MarcaNombre { get; set; } = string.Empty;
    public string RubroNombre { get; set; } = string.Empty;
}
