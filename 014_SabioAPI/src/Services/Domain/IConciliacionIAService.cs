using QuataTia.DTOs.Tesoreria;

namespace SabioAPI.Services.Domain;

/// <summary>
/// "Conciliación con IA": agente sobre la cuenta corriente bancaria. Analiza el movimiento de
/// UNA cuenta del banco contra el detalle contable y devuelve una comparación.
/// </summary>
public interface IConciliacionIAService
{
    /// <summary>
    /// Analiza el extracto bancario vs la contabilidad de la cuenta. Puede tardar (LLM).
    /// </summary>
    Task<ConciliacionIAPreviewResponseDTO> AnalizarAsync(
        byte[] contenido, string nombreArchivo, short cuenta, DateTime? desde, DateTime? hasta, string identificadorExtracto, string instrucciones,
        int? margenDiasConsulta = null, CancellationToken ct = default, ConciliacionIAOpciones opciones = null);

    /// <summary>
    /// Acción sobre UN comprobante: cruce con un comprobante contable ya cargado o generación
    /// de un recibo que se cruza.
    /// </summary>
    Task<ConciliacionIAGenerarComprobanteResponseDTO> GenerarComprobanteAsync(
        ConciliacionIAGenerarComprobanteRequestDTO request, CancellationToken ct = default);

    /// <summary>
    /// Carga los movimientos bancarios que llegaron SIN comprobante (acción "Carga masiva").
    /// </summary>
    Task<ConciliacionIACargarFaltantesResponseDTO> CargarFaltantesAsync(
        ConciliacionIACargarFaltantesRequestDTO request, CancellationToken ct = default);
}
