/*
 * Applies a report grid's batch of row deletions, changes and additions to the table named in the
 * report's web configuration. It first rejects the whole request if there is no writable grid, the
 * caller lacks permission, or a requested kind of operation is disabled. It then resolves the
 * table's entity and primary key from the model and maps output-field configuration by field name.
 * Rows are processed one at a time inside an open version, collecting failed indexes. The version
 * is saved afterwards and success is decided from the collected errors.
 */
using Microsoft.Extensions.Logging;
using RalbeTia.Sdk;
using SabioAPI.Services.Versiones;
using QuataTia.DTOs;
using QuataTia.DTOs.Exportaciones;
using Comunes.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using SabioDbContext;

namespace SabioAPI.Services
{
    public partial class ExportacionesAdminService : IExportacionesAdminService
    {
        public async Task<GrabarFilasResponseDTO> GrabarFilasAsync(int numero, GrabarFilasRequestDTO req)
        {
            string alias = GetAlias();
            using var _db = _dbFactory.CreateDbContext(alias);

            var resp = new GrabarFilasResponseDTO();

            var cfgWeb = await _db.Exportaciones.AsNoTracking()
                .Where(e => e.Numero == numero)
                .Select(e => new { e.Nombre, e.Configweb })
                .FirstOrDefaultAsync();
            var crud = ConfigWebJson.Leer<EsquemaConfigWebDTO>(cfgWeb?.Configweb)?.Crud;
            // Any one missing piece blocks writing: no export row for this number, no crud section
            // in its configuration, or a blank table name.
            if (cfgWeb == null || crud == null || string.IsNullOrWhiteSpace(crud.Tabla))
                return FallaFilas(resp, "Este informe no graba: su grilla es de consulta.");

            if (!await PuedeAbrirInformeAsync(numero))
                return FallaFilas(resp, "No tenés permiso para este informe.");

            // The extra permission applies only when crud.Permiso is set, and a user who passes
            // PuedeDisenarAsync skips the named-permission check.
            if (!string.IsNullOrWhiteSpace(crud.Permiso)
                && !await PuedeDisenarAsync()
                && !await _sistemaConfig.TienePermisoAsync(alias, crud.Permiso.Trim()))
                return FallaFilas(resp, $"Para grabar en este informe hace falta el permiso {crud.Permiso.Trim()}.");

            // These checks happen before any row is touched, so a request with one disallowed kind
            // of row writes nothing at all.
            if (req.Altas.Count > 0 && !crud.Alta)
                return FallaFilas(resp, "Este informe no deja agregar filas.");
            if (req.Cambios.Count > 0 && !crud.Modifica)
                return FallaFilas(resp, "Este informe no deja cambiar filas.");
            if (req.Bajas.Count > 0 && !crud.Baja)
                return FallaFilas(resp, "Este informe no deja borrar filas.");

            var entidad = VersionesModelo.Entidad(_db, crud.Tabla);
            var clave = entidad?.FindPrimaryKey()?.Properties;
            if (entidad == null || clave == null)
                return FallaFilas(resp, $"La tabla {crud.Tabla} no está en el modelo o no tiene clave.");

            // archivos que define este informe → su clave de salida (filas de salidaexportaciones).
            var archivos = await _db.Detexportaciones.AsNoTracking()
                .Where(d => d.Numexp == numero).Select(d => d.Numero).ToListAsync();
            // Keys are trimmed and case-insensitive, so "Precio " and "PRECIO" from different
            // files collapse to one entry, and only the first row's configuration is kept.
            var salidas = (await _db.Salidaexportaciones.AsNoTracking()
                .Where(s => archivos.Contains(s.Numdet))
                .Select(s => new { s.Campo, s.Configweb })
                .ToListAsync())
                .GroupBy(s => s.Campo.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key,
                    g => ConfigWebJson.Leer<SalidaConfigWebDTO>(g.First().Configweb),
                    StringComparer.OrdinalIgnoreCase);
            string nombreEntidad = ((IReadOnlyTypeBase)entidad).ClrType.Name;

            // Tipo is the trimmed, upper-cased table name, while the title carries the report
            // number and name.
            var version = new VersionEnCurso
            {
                Tipo = crud.Tabla.Trim().ToUpperInvariant(),
                Titulo = $"Grilla del informe {numero} «{cfgWeb.Nombre?.Trim()}»",
            };
            // All three loops run while the version is open. Deletions go first, then changes,
            // then additions.
            using (version.Abrir())
            {
                // Indexes stored in the failure lists are positions within the matching request
                // list, so the caller can tell exactly which rows did not save.
                for (int i = 0; i < req.Bajas.Count; i++)
                {
                    var clavesFila = req.Bajas[i];
                    if (!await IntentarFilaAsync(resp, "Baja", clavesFila,
                            () => BorrarFilaAsync(entidad, clave, clavesFila)))
                        resp.BajasFallidas.Add(i);
                }

                for (int i = 0; i < req.Cambios.Count; i++)
                {
                    var cambio = req.Cambios[i];
                    if (!await IntentarFilaAsync(resp, "Cambio", cambio.Clave,
                            () => CambiarFilaAsync(resp, entidad, clave, salidas, nombreEntidad, cambio)))
                        resp.CambiosFallidos.Add(i);
                }

                for (int i = 0; i < req.Altas.Count; i++)
                {
                    var alta = req.Altas[i];
                    if (!await IntentarFilaAsync(resp, "Alta", alta,
                            () => AgregarFilaAsync(resp, entidad, clave, salidas, nombreEntidad, alta)))
                        resp.AltasFallidas.Add(i);
                }
            }

            // The version is saved after the using block closes, even when some rows failed.
            resp.Version = await _versiones.GrabarAparteAsync(alias, version);
            resp.Success = resp.Errores.Count == 0;
            // For example, if two additions were saved and one change failed, the counters sum to
            // 2, so the message reports a partial save rather than a total failure.
            if (!resp.Success)
                resp.ErrorMessage = resp.Altas + resp.Cambios + resp.Bajas > 0
                    ? "Se grabó una parte. Revisá las filas que quedaron con error."
                    : "No se pudo grabar.";
            return resp;
        }
    }
}
