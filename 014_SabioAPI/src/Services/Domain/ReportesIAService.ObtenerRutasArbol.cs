using Comunes;
using FastReport;
using FastReport.Export.PdfSimple;
using FastReport.Utils;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.RalbeTia;
using System.Linq;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Operaciones de negocio para el agente <c>intranet-acciones</c>: buscar informes, ejecutar
    /// un informe ejecutivo y describir salidas de un informe.
    /// </summary>
    public sealed partial class ReportesIAService : ServiceErrorBase, IReportesIAService
    {
        /// <summary>
        /// Lee el árbol del menú (<c>ARBOL</c>), deja en <paramref name="resultado"/> hasta 40 ramas
        /// visibles ordenadas por nombre y devuelve el mapa de rutas de cada código.
        /// </summary>
        private static async Task<Dictionary<string, string>> ObtenerRutasArbolAsync(SabioDbContext.SabioDbContext db, BuscarInformeBaseResultadoDTO resultado, CancellationToken ct)
        {
            try
            {
                // No tracking: the rows are only read.
                var filas = await db.Arbol.AsNoTracking()
                    .Select(a => new { Codigo = a.Codigo, Label = a.Label, Padre = a.Padre, Oculta = a.Oculta })
                    .ToListAsync(ct);

                // Paths are built from every row, hidden ones included, so a visible entry under a
                // hidden parent still gets its full path.
                var rutas = ReportesIAService.RutasDeArbol(filas.Select(a => (a.Codigo, a.Label, a.Padre)));

                // Only visible entries with a non-blank code are listed; a null Oculta counts as
                // visible. The order is taken before the cut, so the 40 are the first
                // alphabetically, ignoring case.
                resultado.RamasConInformes = filas
                    .Where(a => !a.Oculta.GetValueOrDefault() && !string.IsNullOrWhiteSpace(a.Codigo))
                    .Select(a => new InformeRamaDTO { Codigo = a.Codigo, Label = a.Label, Ruta = rutas.GetValueOrDefault(a.Codigo!) })
                    .OrderBy(r => r.Label, StringComparer.OrdinalIgnoreCase)
                    .Take(40)
                    .ToList();

                return rutas;
            }
            catch (Exception ex)
            {
                // No hay rutas: cada informe se muestra sin carpeta. El despliegue sigue igual;
                // solo se pierde la descripción de navegación. Se intenta en la siguiente búsqueda.
                MyLogger.logger.Warning(ex, "ReportesIAService no pudo leer ARBOL");
                // On failure the caller gets an empty map with the same case-insensitive comparer,
                // so lookups behave alike, and RamasConInformes is left as it was.
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }
    }
}
