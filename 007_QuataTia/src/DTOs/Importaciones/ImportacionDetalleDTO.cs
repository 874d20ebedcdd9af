/*
 * Ties Numarc and Numero to a nullable Tabla, Accion and Orden.
 */
namespace QuataTia.DTOs.Importaciones;

public class ImportacionDetalleDTO
{
    public string? Accion { get; set; }
    public int Numarc { get; set; }
    public int Numero { get; set; }
    public int? Orden { get; set; }
    public string? Tabla { get; set; }
}
