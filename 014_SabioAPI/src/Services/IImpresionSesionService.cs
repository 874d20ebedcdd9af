/*
 * Declares session printing: listing boards, and printing a report whose tuple result carries the
 * bytes, whether they came from cache and an optional error.
 */
using Comunes;
using QuataTia.DTOs.Impresion;

namespace SabioAPI.Services;

/// <summary>
/// Contrato de <see cref="ImpresionSesionService"/>.
/// </summary>
public interface IImpresionSesionService
{
    Task<TablerosSesionResponseDTO> ListarTablerosAsync();

    Task<(byte[] Contenido, bool DeCache, QuataTia.DTOs.DTOModels.ErrorModelDTO? Error)> ImprimirReporteSesionAsync(
        int nroReporte, string formato, Dictionary<string, object?>? filtros, bool sinCache);
}
