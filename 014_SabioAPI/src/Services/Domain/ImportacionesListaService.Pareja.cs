/*
 * Adds a private nested record to the import service that carries one entry's code, two text
 * values, its article and an optional ratio.
 */
using QuataTia.DTOs;
using QuataTia.DTOs.Articulos;
using QuataTia.DTOs.RalbeTia;
using System.Data.Common;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace SabioAPI.Services.Domain
{
    public sealed partial class ImportacionesListaService : ServiceErrorBase
    {
        #region ImportacionesHandler

        /// <summary>
        /// Positional record, so instances are immutable and compare by value across all five
        /// members; Relacion is null when no ratio applies.
        /// </summary>
        private sealed record Pareja(string Codigo, string De, string A, ArticuloLite Articulo, decimal? Relacion);

        #endregion
    }
}
