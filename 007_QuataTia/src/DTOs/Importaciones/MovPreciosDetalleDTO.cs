/*
 * Detail of one movement: its Lineas and Archivos lists, an Origen and an optional Pedido.
 * Cabecera has no initializer, so it stays null until it is assigned.
 */
namespace QuataTia.DTOs.Importaciones;

public class MovPreciosDetalleDTO
{
    public List<MovPreciosArchivoDTO> Archivos { get; set; } = new();
    public MovPreciosItemDTO Cabecera { get; set; }
    public List<MovPreciosLineaDTO> Lineas { get; set; } = new();
    public string Origen { get; set; } = string.Empty;
    public string? Pedido { get; set; }
}
