/*
 * Asks to recalculate one item, naming the edited field in CampoEditado. Item starts null.
 */
namespace QuataTia.DTOs.Articulos.ActualizarPrecios;

public class RecalcularPrecioRequestDTO
{
    public bool BloqueoArticulos { get; set; }
    public string CampoEditado { get; set; } = string.Empty;
    public ArticuloPrecioItemDTO Item { get; set; }
    public bool UsaListaLectura { get; set; }
}
