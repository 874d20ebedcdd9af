using QuataTia.DTOs.Liquidaciones;
using QuataTia.DTOs.Reportes;

namespace SabioAPI.Services.Liquidaciones;

/// <summary>
/// Registro de Liquidaciones del legado ASP.Net.
/// </summary>
public interface ILiquidacionesService
{
    /// <summary>
    /// Configuración del caso de uso.
    /// </summary>
    Task<LiquiConfiguracionDTO> ObtenerConfiguracionAsync(string useCase);

    /// <summary>Comprobantes de consignación del período.</summary>
    Task<LiquiConsigConsultaResponseDTO> ConsultarConsigAsync(
        string useCase,
        LiquiConsigConsultaRequestDTO request);

    /// <summary>Liquidaciones no consignadas grabadas del período.</summary>
    Task<LiquiNoConsigConsultaResponseDTO> ConsultarNoConsigAsync(
        string useCase,
        LiquiNoConsigConsultaRequestDTO request);

    /// <summary>
    /// Búsqueda de las liquidaciones grabadas del caso de uso por texto.
    /// </summary>
    Task<LiquiGrabadasResponseDTO> BuscarGrabadasAsync(string useCase, string texto);

    /// <summary>
    /// Previsualización de la liquidación de consignadas. No escribe base.
    /// </summary>
    Task<LiquiPrevisualizacionDTO> PrevisualizarConsigAsync(
        string useCase,
        LiquiConsigLiquidarRequestDTO request);

    /// <summary>Graba la liquidación de consignadas.</summary>
    Task<LiquiGrabacionResponseDTO> GrabarConsigAsync(
        string useCase,
        LiquiConsigLiquidarRequestDTO request);

    /// <summary>
    /// Previsualiza la liquidación de no consignadas. No escribe base.
    /// </summary>
    Task<LiquiPrevisualizacionDTO> PrevisualizarNoConsigAsync(
        string useCase,
        LiquiNoConsigLiquidarRequestDTO request);

    /// <summary>Graba la liquidación de no consignadas.</summary>
    Task<LiquiGrabacionResponseDTO> GrabarNoConsigAsync(
        string useCase,
        LiquiNoConsigLiquidarRequestDTO request);

    /// <summary>
    /// Impresión del reporte de consignadas.
    /// </summary>
    Task<ReporteArchivoDTO> ImprimirConsigAsync(
        string useCase,
        string listado,
        LiquiConsigConsultaRequestDTO request);

    /// <summary>
    /// Impresión del reporte de no consignadas.
    /// </summary>
    Task<ReporteArchivoDTO> ImprimirNoConsigAsync(
        string useCase,
        string listado,
        LiquiNoConsigConsultaRequestDTO request);
}
