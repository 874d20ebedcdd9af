using Comunes;
using QuataTia.DTOs.Reportes;
using System.Data;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Servicio de negocio de los informes estáticos (la migración del VFP RIFx.PRG):
    /// carga de la plantilla (FK_Reportes_Sistema → archivo en storage) y renderizado de
    /// un DataTable a PDF o XLSX.
    /// </summary>
    public interface IReportesSistemaService
    {
        /// <summary>
        /// Loads the template for the given static report type from storage.
        /// </summary>
        Task<string> ObtenerPlantillaAsync(FuncionesComunes.EReportesSistema tipo);
        /// <summary>
        /// Renders the table to PDF or XLSX. filtros are ordered label and value pairs for the
        /// applied-filters section, and extras is an optional second table.
        /// </summary>
        Task<ReporteArchivoDTO> RenderizarAsync(FuncionesComunes.EReportesSistema tipo, DataTable tabla,
            IReadOnlyList<KeyValuePair<string, string>> filtros, string formato, string nombreArchivo, DataTable? extras = null);

        /// <summary>
        /// Reporte tabular genérico (ReporteTabular.xlsx): render Excel/PDF de una grilla ya armada
        /// con columnas tipadas; opciones: título, fila de columnas, totales y estilo zebra. PDF también
        /// para usar el reporte como fallback cuando el Excel no se puede abrir.
        /// </summary>
        Task<ReporteArchivoDTO> RenderizarTabularAsync(DataTable tabla, IReadOnlyList<ColumnaReporteTabular> columnas,
            OpcionesReporteTabular opciones, string formato, string nombreArchivo);

        /// <summary>Devuelve el tabular como PDF crudo (fallback cuando el usuario no quiere Excel).</summary>
        Task<byte[]> TabularPdfAsync(string alias, DataTable tabla, IReadOnlyList<ColumnaReporteTabular> columnas,
            OpcionesReporteTabular opciones);

        /// <summary>Logo de la empresa (tabla logo), null si no hay => los reportes no lo dibujan.</summary>
        Task<byte[]?> ObtenerLogoAsync();

        /// <summary>Pie de página configurado en PARAMETROS/EMPRESA (texto), null si no hay.</summary>
        Task<string?> ObtenerPieDePaginaAsync();
    }
}
