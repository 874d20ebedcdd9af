using QuataTia.DTOs.Comprobantes.Trazabilidad;

namespace SabioAPI.Interfaces;

/// <summary>
/// Trazabilidad de comprobantes — reconstruye por datos la CADENA de un comprobante a partir
/// de su asiento: qué lo originó (orígenes) y los comprobantes que cuelgan de él (derivados).
/// Solo lectura.
/// </summary>
public interface ITrazabilidadComprobantesService
{
    /// <summary>
    /// El árbol completo de la cadena del comprobante: la raíz, sus orígenes y sus derivados.
    /// </summary>
    Task<TrazabilidadComprobanteDTO> ObtenerCadenaAsync(int asient, string? tabla = null, string? aliasEmpresa = null,
        CancellationToken cancellationToken = default);

    /// <summary>El árbol + todos los renglones de cada comprobante involucrado.</summary>
    Task<TrazabilidadRenglonesDTO> ObtenerRenglonesAsync(int asient, string? tabla = null, string? aliasEmpresa = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Todos los comprobantes cuyo NÚMERO coincide con 'numero' (busca por número, no por asiento).
    /// Cada coincidencia se puede pasar luego al árbol igual que cualquier otra.
    /// </summary>
    Task<List<TrazaNodoDTO>> BuscarPorNumeroAsync(string numero, string? compro = null, string? aliasEmpresa = null,
        CancellationToken cancellationToken = default);
}
