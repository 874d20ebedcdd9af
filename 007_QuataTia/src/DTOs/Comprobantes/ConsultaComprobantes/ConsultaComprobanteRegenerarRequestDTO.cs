/*
 * A request to regenerate a comprobante (Tabla, Asient) as ComproDestino. It carries Numint, a
 * diagnostic table, and flags confirming origin annulment, continuing under a rule, and using a
 * contracomprobante.
 */
namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ConsultaComprobanteRegenerarRequestDTO
{
    public int Asient { get; set; }
    public string ComproDestino { get; set; } = string.Empty;
    public bool ConfirmarAnularOrigen { get; set; }
    public bool ConfirmarContinuarConRegla { get; set; }
    public int Numint { get; set; }
    public string Tabla { get; set; } = string.Empty;
    public string TablaDiagnostico { get; set; } = string.Empty;
    public bool UsarContracomprobante { get; set; }
}
