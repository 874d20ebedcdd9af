/*
 * Builds a screen catalog from the Usecase table and returns it together with a roles list and a
 * load-diagnostics list, both of which come back empty. All rows are read without tracking, then
 * filtered with EsPantallaOtorgable in memory and reduced to one entry per code.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.RalbeTia;
using SabioAPI.Interfaces;
using SabioDbContext;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Inventarios canónicos de pantallas y roles para personalizar niveles por usuario sin alucinar códigos.
    /// </summary>
    public sealed partial class UsuariosIAService : ServiceErrorBase, IUsuariosIAService
    {
        public async Task<(List<UsuarioPantallaFilaDTO> Pantallas, List<string> Roles, List<string> DiagnosticoCargaPantallas)> ObtenerCatalogosProfundizadosAsync(
            SabioDbContext.SabioDbContext db,
            System.Threading.CancellationToken ct)
        {
            // A null code becomes an empty string, so the later filter and length check never see
            // null.
            var usecases = await db.Usecase
                .AsNoTracking()
                .Select(u => new
                {
                    Codigo = (u.Codigo ?? "").Trim(),
                    Label = u.Label,
                    Descri = u.Descri,
                    Bloque = u.Bloque
                })
                .ToListAsync(ct);

            // Codes are cut to 10 characters before grouping, so codes that match
            // case-insensitively in their first 10 characters collapse into one entry, and the
            // first row in load order wins.
            var pantallas = usecases
                .Where(u => EsPantallaOtorgable(u.Codigo, u.Bloque))
                .Select(u => new UsuarioPantallaFilaDTO
                {
                    Codigo = u.Codigo.Length <= 10 ? u.Codigo : u.Codigo[..10],
                    Label = string.IsNullOrWhiteSpace(u.Label) ? (u.Descri ?? "").Trim() : u.Label.Trim(),
                    Como = "todas"
                })
                .GroupBy(p => p.Codigo, System.StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(p => p.Label)
                .ToList();

            var roles = new List<string>();
            return (pantallas, roles, new List<string>());
        }
    }
}
