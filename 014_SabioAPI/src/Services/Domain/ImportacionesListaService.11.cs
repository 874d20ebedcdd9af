using QuataTia.DTOs;
using QuataTia.DTOs.Articulos;
using QuataTia.DTOs.Documentos;
using QuataTia.DTOs.Imagenes;
using QuataTia.DTOs.Imaginarium;
using QuataTia.DTOs.Listas;
using QuataTia.DTOs.Proveedores;
using QuataTia.DTOs.RalbeTia;
using QuataTia.DTOs.Sistema;
using SabioServices.Interfaces;
using SabioServices.Interfaces.Articulos;
using SabioServices.Interfaces.Documentos;
using SabioServices.Interfaces.Sistema;
using SabioServices.Interfaces.Proveedores;
using SabioServices.Interfaces.Rubros;
using SabioServices.Interfaces.RalbeTia;
using SabioServices.Interfaces.Imaginarium;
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
        /// As a record, two Pareja values are equal only when all five members match, so the same
        /// Codigo with different values stays distinct when deduplicated. A null Relacion means no
        /// ratio was given, which is not the same as zero.
        /// </summary>
        private sealed record Pareja(string Codigo, string De, string A, ArticuloLite Articulo, decimal? Relacion);

        #endregion
    }
}
