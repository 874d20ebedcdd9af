/*
 * Identifies one image to delete by its comprobante (Tabla, Asient) and its NumeroImagen.
 */
namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ConsultaComprobanteImagenEliminarRequestDTO
{
    public int Asient { get; set; }
    public int NumeroImagen { get; set; }
    public string Tabla { get; set; } = string.Empty;
}
