/*
 * Builds the admin list of cubes and factory templates from the tenant's database. Cube and meta
 * parameter rows are read in one query, and the meta rows are parsed into a dictionary keyed by
 * trimmed code. Design rows, access entries and send parameters are then loaded in full and
 * matched against each cube in memory. Templates are marked with the cube whose SQL key equals
 * theirs. Any exception is logged and returned as a generic error on the same response.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Cubos;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;
using Serilog;
using System.Text.Json;

namespace SabioAPI.Services.Cubos
{
    /// <summary>
    /// Lado admin del motor de cubos: leer la lista de cubos y las plantillas de fábrica.
    /// </summary>
    public sealed partial class CubosService : ServiceErrorBase, ICubosService
    {
        public async Task<CubosAdminDTO> ListarCubosAdminAsync()
        {
            var response = new CubosAdminDTO();
            try
            {
                // A null context means the caller can't act as admin, so the still-empty response
                // goes back with that error.
                var (ctxApp, error) = await ContextoAdminAsync();
                if (ctxApp is null)
                    return Fallar(response, error!);

                // The context is built for the caller's alias and disposed when the method
                // returns.
                using var db = contextFactory.CreateDbContext(ctxApp.Alias);

                var parametros = await db.Parametros.AsNoTracking()
                    .Where(p => p.Codigo.StartsWith(PrefijoCubo) || p.Codigo.StartsWith(PrefijoMeta))
                    .Select(p => new { p.Codigo, p.Descri, p.Memo1 })
                    .ToListAsync();

                // If two meta codes trim to the same value ignoring case, ToDictionary throws and
                // the catch below returns the generic error.
                var metas = parametros.Where(f => f.Codigo.StartsWith(PrefijoMeta))
                    .ToDictionary(f => f.Codigo.Trim(), f => LeerMeta(f.Memo1), StringComparer.OrdinalIgnoreCase);

                // All design rows are loaded without a filter, because they are matched to each
                // cube in memory by trimmed code, ignoring case.
                var usos = await db.Detcubos.AsNoTracking()
                    .Select(d => new { d.Numero, d.Cubo })
                    .ToListAsync();

                // Codes are trimmed and kept in a case-insensitive set, so a lookup built as
                // PrefijoCubo plus a design number matches regardless of padding or case.
                var accesos = (await db.Usecase.AsNoTracking()
                        .Where(u => u.Codigo.StartsWith(PrefijoCubo) && u.Formul == FormularioCubos)
                        .Select(u => u.Codigo)
                        .ToListAsync())
                    .Select(c => c.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);

                var envios = (await db.Parametros.AsNoTracking()
                        .Where(p => p.Codigo.StartsWith(PrefijoEnvio))
                        .Select(p => p.Codigo)
                        .ToListAsync())
                    .Select(c => c.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Cubes are sorted ordinally on the untrimmed code, which fixes the order of the
                // list.
                foreach (var kv in parametros
                    .Where(f => f.Codigo.StartsWith(PrefijoCubo))
                    .OrderBy(f => f.Codigo, StringComparer.Ordinal))
                {
                    var codigo = kv.Codigo.Trim();
                    // Each cube scans every usage row. For example, if a cube has designs 3 and 7
                    // and only PrefijoCubo + 3 is in accesos, then Disenos is 2 and Accesos is 1.
                    var disenos = usos.Where(d => string.Equals(d.Cubo.Trim(), codigo, StringComparison.OrdinalIgnoreCase))
                        .Select(d => d.Numero).ToList();
                    // A missing meta row gives null, which leaves Descripcion and the modification
                    // fields null and TieneConfig false.
                    var meta = metas.GetValueOrDefault(CodigoMeta(codigo));

                    response.Cubos.Add(new CuboAdminResumenDTO
                    {
                        Codigo = codigo,
                        Nombre = string.IsNullOrWhiteSpace(kv.Descri) ? codigo : kv.Descri.Trim(),
                        Descripcion = meta?.Descripcion,
                        Disenos = disenos.Count,
                        Accesos = disenos.Count(n => accesos.Contains(PrefijoCubo + n)),
                        Envios = disenos.Count(n => envios.Contains(PrefijoEnvio + n)),
                        TieneConfig = meta is not null,
                        Revisiones = CuboSql.Revisar(kv.Memo1),
                        Modificado = meta?.Modificado,
                        ModificadoPor = meta?.ModificadoPor,
                    });
                }

                // Para marcar cada plantilla que ya exista: se compara el SQL de cada cubo con el
                // de la plantilla; si dos cubos comparten SQL, vale el primero.
                var cuboPorSql = response.Cubos
                    .Join(parametros, c => c.Codigo, f => f.Codigo.Trim(), (c, f) => (Cubo: c, Clave: ClaveSql(f.Memo1)))
                    .GroupBy(x => x.Clave)
                    .ToDictionary(g => g.Key, g => g.First().Cubo);

                foreach (var plantilla in CuboPlantillas.Todas)
                {
                    var copia = CuboPlantillas.Copia(plantilla.Clave);
                    // Both sides go through ClaveSql, so a template matches a cube only when the
                    // derived keys are equal.
                    if (cuboPorSql.TryGetValue(ClaveSql(plantilla.Sql), out var yaExiste))
                        copia.YaExisteEn = $"{yaExiste.Nombre} ({yaExiste.Codigo})";

                    response.Plantillas.Add(copia);
                }

                return response;
            }
            catch (Exception ex)
            {
                // The exception is logged first, so its detail is kept even though the user sees
                // only the generic message.
                Registrar(ex, "configurar cubos", "listar los cubos");
                return Fallar(response, CreateGenericError(
                    "No se pudo leer la lista de cubos. Si vuelve a pasar, avisale al administrador del sistema: el detalle quedó registrado.",
                    ex, MaxFilasPrueba));
            }
        }
    }
}
