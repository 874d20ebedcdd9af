/*
 * The regeneration outcome on top of ResponseModelDTO. It holds the origin and destination
 * identity, whether each is contable, the destination form, rule and confirmation flags, whether
 * annulling the origin is available, whether it means deleting and whether it was applied, and the
 * origin's history and traceability text.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ConsultaComprobanteRegenerarResponseDTO : ResponseModelDTO
{
    public bool AnularOrigenAplicado { get; set; }
    public bool AnularOrigenDisponible { get; set; }
    public bool AnularOrigenEsEliminar { get; set; }
    public int AsientOrigen { get; set; }
    public string ComproDestino { get; set; } = string.Empty;
    public string ComproOrigen { get; set; } = string.Empty;
    public bool DestinoEsContable { get; set; }
    public string FormularioDestino { get; set; } = string.Empty;
    /// <summary>
    /// HayRegla and RequiereConfirmacionRegla pair with the request's ConfirmarContinuarConRegla
    /// flag.
    /// </summary>
    public bool HayRegla { get; set; }
    /// <summary>
    /// Has no initializer, so it is null until set.
    /// </summary>
    public ComprobanteHistorialDTO Historial { get; set; }
    public bool ImportarCruzaTipo { get; set; }
    public bool InvertirPresupuesto { get; set; }
    public string Mensaje { get; set; } = string.Empty;
    public bool OrigenEsContable { get; set; }
    public bool RequiereConfirmacionRegla { get; set; }
    public string TablaOrigen { get; set; } = string.Empty;
    public string Trazabilidad { get; set; } = string.Empty;
}
