/*
 * Result of a voucher save, extending ResponseModelDTO with CAE data, the voucher number, the
 * entry number, the total and AFIP events. Field-level problems go in ErroresCampos and general
 * ones in ErroresValidacion, and both start as empty lists.
 */
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Comprobantes;
using QuataTia.DTOs.PlanFac;

namespace QuataTia.DTOs.ComprobantesCon;

public class GrabarVenComResponse : ResponseModelDTO
{
    public string Cae { get; set; } = string.Empty;
    /// <summary>
    /// CaeAutorizadoSinGrabar and ResultadoIncierto are independent of Success, so a reader has to
    /// check each one rather than infer it from Success.
    /// </summary>
    public bool CaeAutorizadoSinGrabar { get; set; }
    /// <summary>
    /// CaeVencimiento is nullable and stays null unless a value is assigned.
    /// </summary>
    public DateTime? CaeVencimiento { get; set; }
    public ConfirmacionRequeridaDTO? Confirmacion { get; set; }
    public ContraComprobanteResultadoDTO? ContraComprobante { get; set; }
    /// <summary>
    /// Error and Success are declared with override, which requires the base ResponseModelDTO
    /// members to be virtual, abstract or themselves overrides.
    /// </summary>
    public override ErrorModelDTO? Error { get; set; }
    public bool EsCaea { get; set; }
    public List<GrabarVenComErrorCampoDTO> ErroresCampos { get; set; } = new();
    public List<string> ErroresValidacion { get; set; } = new();
    public List<EventoAfipComprobanteDTO> EventosAfip { get; set; } = new();
    public string Nrocom { get; set; } = string.Empty;
    public int NumeroAsiento { get; set; }
    public bool ResultadoIncierto { get; set; }
    public override bool Success { get; set; }
    public decimal Total { get; set; }
}
