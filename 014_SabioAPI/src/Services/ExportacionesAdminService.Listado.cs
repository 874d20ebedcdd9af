/*
 * Reads export schemas and report version history, each method opening its own short-lived,
 * non-tracking context for the alias from GetAlias. The history method runs up to three queries:
 * it fetches matching versions, then finds which of them have a photo attachment, then looks up
 * user names. It then combines these results into DTOs in memory.
 */
#nullable enable

using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Exportaciones;
using SabioDbContext;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Text.Json;
using Comunes;

namespace SabioAPI.Services;

public partial class ExportacionesAdminService : IExportacionesAdminService
{
    public async Task<List<ExportacionEsquemaDTO>> ListarEsquemasAsync(bool soloConArchivos = false)
    {
        using var db = _dbFactory.CreateDbContext(GetAlias());

        IQueryable<ExportacionesModel> q = db.Exportaciones.AsNoTracking();

        // When filtering, a schema is kept only if at least one Detexportaciones row has a Numexp
        // equal to its Numero, and results are sorted by name; otherwise every schema is returned,
        // sorted by number.
        if (soloConArchivos)
        {
            q = q.Where(e => db.Detexportaciones
                .Any(d => d.Numexp == e.Numero))
                .OrderBy(e => e.Nombre);
        }
        else
        {
            q = q.OrderBy(e => e.Numero);
        }

        var lista = await q
            .Select(e => new ExportacionEsquemaDTO
            {
                Numero = e.Numero,
                Nombre = e.Nombre,
                Descri = e.Descri,
                Sistema = e.Sistema,
                Tiprep = e.Tiprep,
                Combexp = e.Combexp,
                Ismodi = e.Ismodi,
                Conchk = e.Conchk
            })
            .ToListAsync();

        return lista!;
    }

    public async Task<List<VersionInformeDTO>> HistorialAsync(int numero)
    {
        using var db = _dbFactory.CreateDbContext(GetAlias());

        // The colon stops prefix collisions: for numero 12 the prefix "Informe 12:" does not match
        // a title starting "Informe 123:".
        var prefijo = $"Informe {numero}:";

        // Only the 100 highest version numbers are kept, and this newest-first order is the order
        // of the returned list.
        var versionesBase = await db.Versiones
            .AsNoTracking()
            .Where(v => v.Tipo == TipoVersionInforme && v.Titulo != null && v.Titulo.StartsWith(prefijo))
            .OrderByDescending(v => v.Numero)
            .Take(100)
            .Select(v => new
            {
                v.Numero,
                v.Fecha,
                v.Hora,
                v.Usuari,
                v.Origen,
                v.Titulo,
                v.Modelo,
                v.Numimp
            })
            .ToListAsync();

        // With no versions, the photo and user queries are skipped.
        if (versionesBase.Count == 0)
            return new List<VersionInformeDTO>();

        var numeros = versionesBase.Select(v => v.Numero).ToList();

        // A hash set gives a quick per-version check when TieneFoto is filled in below.
        var conFoto = (await db.Versiones_Arc
            .AsNoTracking()
            .Where(a => numeros.Contains(a.Numver) && a.Tipo == TipoFotoInforme)
            .Select(a => a.Numver)
            .ToListAsync()).ToHashSet();

        // Resolver nombres de usuario
        var idsUsuarios = versionesBase.Select(v => v.Usuari).Distinct().ToList();
        var usuarios = await db.Usuarios
            .AsNoTracking()
            .Where(u => idsUsuarios.Contains(u.Numero))
            .Select(u => new { u.Numero, u.Nombre, u.Login })
            .ToListAsync();

        // The display name is the trimmed Nombre, or the trimmed Login when Nombre is blank.
        var usuarioPorId = usuarios.ToDictionary(
            u => u.Numero,
            u => !string.IsNullOrWhiteSpace(u.Nombre) ? u.Nombre.Trim() : u.Login?.Trim()
        );

        // A user who is not found gets a null UsuarioNombre, and a Fecha equal to
        // DateTime.MinValue becomes null instead of a date string.
        return versionesBase.Select(v => new VersionInformeDTO
        {
            Numero = v.Numero,
            Fecha = v.Fecha == DateTime.MinValue ? null : v.Fecha.ToString("dd-MM-yyyy"),
            Hora = v.Hora,
            Usuario = v.Usuari,
            UsuarioNombre = usuarioPorId.GetValueOrDefault(v.Usuari),
            Origen = SabioAPI.Services.Versiones.VersionesEtiquetas.Origen(v.Origen, v.Modelo, v.Numimp),
            Titulo = v.Titulo,
            ModeloJson = v.Modelo,
            TieneFoto = conFoto.Contains(v.Numero)
        }).ToList();
    }
}
