/*
 * Block settings. BloqueoTiposProducto is one string that starts empty, not a list.
 */
namespace QuataTia.DTOs.Articulos.ActualizarPrecios;

public class ActualizarPreciosConfigDTO
{
    public bool BloqueoActivo { get; set; }
    public bool BloqueoArticulos { get; set; }
    public string BloqueoTiposProducto { get; set; } = string.Empty;
}
