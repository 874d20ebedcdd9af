using QuataTia.DTOs.Contabilidad;
using QuataTia.DTOs.Reportes;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Impresión de reportes de contabilidad. Un método por tipo de reporte.
/// </summary>
public interface IImpresionContabilidadService
{
    /// <summary>
    /// Libro Diario Básico / Detallado.
    /// </summary>
    Task<ReporteArchivoDTO> ImprimirLibroDiarioAsync(LibroDiarioFiltrosDTO filtros, string formato);

    /// <summary>
    /// Impresión de Percepciones.
    /// </summary>
    Task<ReporteArchivoDTO> ImprimirPercepcionesAsync(PercepcionesFiltrosDTO filtros, string formato);

    /// <summary>
    /// Impresión de Retenciones.
    /// </summary>
    Task<ReporteArchivoDTO> ImprimirRetencionesAsync(RetencionesFiltrosDTO filtros, string formato);

    /// <summary>
    /// Impresión del Libro IVA.
    /// </summary>
    Task<ReporteArchivoDTO> ImprimirLibroIvaAsync(LibroIvaFiltrosDTO filtros, string formato);

    /// <summary>
    /// Impresión "Libro IVA Ventas del Cliente".
    /// </summary>
    Task<ReporteArchivoDTO> ImprimirIvaVentasDelClienteAsync(LibroIvaFiltrosDTO filtros, string formato);

    /// <summary>
    /// Impresión del Resumen del Libro IVA.
    /// </summary>
    Task<ReporteArchivoDTO> ImprimirResumenIvaAsync(LibroIvaResumenFiltrosDTO filtros, string formato);

    /// <summary>
    /// Impresión de la consulta de asientos.
    /// </summary>
    Task<ReporteArchivoDTO> ImprimirAsientosAsync(AsientosConsultaFiltrosDTO filtros, string formato);

    /// <summary>
    /// Impresión del Balance de Sumas y Saldos.
    /// </summary>
    Task<ReporteArchivoDTO> ImprimirBalanceAsync(BalanceFiltrosDTO filtros, string formato);

    /// <summary>
    /// Impresión del Mayor de Cuentas.
    /// </summary>
    Task<ReporteArchivoDTO> ImprimirMayorAsync(MayorFiltrosDTO filtros, string formato);

    /// <summary>
    /// Impresión del Plan de Cuentas con el filtro vigente.
    /// </summary>
    Task<ReporteArchivoDTO> ImprimirPlanCuentasAsync(string? filtro, string formato);

    /// <summary>
    /// Impresión del detalle de un asiento.
    /// </summary>
    Task<ReporteArchivoDTO> ImprimirDetalleAsientoAsync(int numero, string formato);
}
