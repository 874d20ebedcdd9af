/*
 * Save response with Estado, Motivo, Detalle, Nrocom, NumeroAsiento, Total and a ResultadoIncierto
 * flag.
 */
using QuataTia.DTOs.Comprobantes;

namespace QuataTia.DTOs.RalbeTia;

public class CargaFacturaGrabarResponse
{
    /// <summary>
    /// Confirmacion and ContraComprobante are nullable and stay null when not set.
    /// </summary>
    public ConfirmacionRequeridaDTO? Confirmacion { get; set; }
    public ContraComprobanteResultadoDTO? ContraComprobante { get; set; }
    public string Detalle { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public string Motivo { get; set; } = string.Empty;
    public string Nrocom { get; set; } = string.Empty;
    public int NumeroAsiento { get; set; }
    public bool ResultadoIncierto { get; set; }
    public decimal Total { get; set; }
}
