/*
 * Declares the export operations: reading an export by its number, building a combined export for
 * an export number and an entry, listing export details, and writing a DataTable out as CSV files.
 */
using System.Data;
using System.Text;
using Comunes;
using QuataTia.DTOs.Exportaciones;
using SabioDbContext;

namespace SabioAPI.Services;

/// <summary>
/// Contrato de <see cref="ExportacionesService"/>.
/// </summary>
public interface IExportacionesService
{
    Task<ExportacionResponse> ObtenerExportacionPorNroAsync(string nroExportacion);
    Task<ExportacionCombinadaResponse> GenerarExportacionCombinadaAsync(int nroExportacion, int asiento);
    Task<List<DetalleExportacionResponse>> ObtenerDetalleExportacionAsync(int nroExportacion = 0, int detExportacionId = 0);
    /// <summary>
    /// archivos is passed by ref, so an implementation can replace the caller's list, not only add
    /// to it.
    /// </summary>
    bool GetCsv(ref List<string> archivos, string path, string filename, DataTable values, string[] field_names = null!, string[] column_names = null!, string separator = ",", bool useHeadColumn = true, DataTable? salidas = null, Encoding? salida = null);
}
