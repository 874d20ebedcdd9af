using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.Interfaces;

/// <summary>
/// Consulta de solo-lectura del estado de los comprobantes de un circuito.
/// </summary>
public interface IDiagnosticosComprobantesService
{
    /// <summary>
    /// Diagnóstico del "qué falta" de un circuito (read-only).
    /// </summary>
    Task<DiagnosticoResultadoDTO> QueFaltaAsync(
        string alias, string circuito, CancellationToken ct, bool operadorSupervisor = false);

    /// <summary>
    /// Diagnóstico del CAE ausente de UN comprobante (read-only).
    /// </summary>
    Task<DiagnosticoResultadoDTO> DiagnosticarCaeAsync(
        string alias, string? codigo, string? letra, short? boca, bool consultarArca, CancellationToken ct);
}
