using QuataTia.DTOs.Reportes;
using QuataTia.DTOs.Tesoreria;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Impresión de reportes de tesorería: Libro Banco, Conciliaciones Bancarias y Cheques de Terceros.
/// </summary>
public interface IImpresionTesoreriaService
{
    /// <summary>
    /// Libro de Banco sobre la misma consulta <see cref="ILibroBancoService.ConsultarAsync"/> de la grilla.
    /// </summary>
    Task<ReporteArchivoDTO> ImprimirLibroBancoAsync(LibroBancoFiltrosDTO filtros, string formato);

    /// <summary>
    /// Conciliaciones Bancarias.
    /// </summary>
    Task<ReporteArchivoDTO> ImprimirConciliacionAsync(ConciliacionFiltrosDTO filtros, string formato);

    /// <summary>
    /// Cheques de Terceros.
    /// </summary>
    Task<ReporteArchivoDTO> ImprimirChequesTercerosAsync(ChequesTercerosFiltrosDTO filtros, string formato);
}
