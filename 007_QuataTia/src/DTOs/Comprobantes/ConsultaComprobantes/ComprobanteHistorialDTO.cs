/*
 * The result of a history query for one comprobante: the consulted Asient and table, a name and
 * title, the Pasos rows and the Vinculos between them, plus a success flag, error and diagnostic
 * text, and EsStock and Truncado flags.
 */
namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ComprobanteHistorialDTO
{
    public int AsientConsultado { get; set; }
    public string Diagnostico { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
    public bool EsStock { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public List<ComprobanteAplicacionLineaDTO> Pasos { get; set; } = new();
    /// <summary>
    /// Success and Error are fields of this class itself, because it does not derive from
    /// ResponseModelDTO.
    /// </summary>
    public bool Success { get; set; }
    public string TablaConsultada { get; set; } = string.Empty;
    public string Titulo { get; set; } = string.Empty;
    public bool Truncado { get; set; }
    public List<ComprobanteHistorialVinculoDTO> Vinculos { get; set; } = new();
}
