using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using OfficeOpenXml;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Importador de lista de precios de un proveedor.
    /// </summary>
    public sealed partial class ImportacionesListaService : ServiceErrorBase
    {
    }
}
