/*
 * Builds the configuration DTOs that a client needs before it edits a voucher of a given code
 * under a database alias. There are three variants: non-accounting, accounting and stock. Each
 * public method starts the same way. It loads the voucher, parameter and user-permission
 * dictionaries concurrently and resolves the code with TryGetComprobante, throwing if the code is
 * not found. It then lets FillComprobanteConfigBase set the shared fields and adds only the fields
 * its own DTO carries. The non-accounting and accounting variants also complete user and
 * unit-column data and open a per-alias DbContext to compute the expected next voucher number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Configuration;
using QuataTia.Tools;
using SabioDbContext;

namespace SabioAPI.Services
{
    public partial class SistemaConfigService : ISistemaConfigService
    {
        /// <summary>
        /// Predicts the next voucher number only for generated vouchers; in every other case
        /// NrocomPrevisto keeps its default value.
        /// </summary>
        public async Task<ComprobanteNoContableConfigDTO> GetConfigComprobanteNoContableAsync(string alias, string codigoComprobante)
        {
            Task<Dictionary<string, ComprobantesModel>> comprobantesTask = GetComprobantesAsync(alias);
            Task<Dictionary<string, ParametrosModel>> parametrosTask = GetParametrosAsync(alias);
            Task<Dictionary<string, bool>> permisosTask = GetPermisosUsuarioAsync(alias);
            // If any of the three loads faults, WhenAll rethrows here, so the awaits below only
            // read results that have already completed.
            await Task.WhenAll(comprobantesTask, parametrosTask, permisosTask);

            Dictionary<string, ComprobantesModel> comprobantes = await comprobantesTask;
            Dictionary<string, ParametrosModel> parametros = await parametrosTask;
            Dictionary<string, bool> permisos = await permisosTask;

            if (!TryGetComprobante(comprobantes, codigoComprobante, out ComprobantesModel com))
            {
                // For a null code the message reads with an empty code, because the
                // null-conditional Trim yields null inside the interpolation.
                throw new InvalidOperationException($"Comprobante {codigoComprobante?.Trim()} no encontrado");
            }

            string talonarioId = com.Compor;

            ComprobanteNoContableConfigDTO dto = new ComprobanteNoContableConfigDTO();
            FillComprobanteConfigBase(dto, com, talonarioId, parametros, permisos);

            await CompletarDatosUsuarioAsync(dto, alias);
            await CompletarNombreUnidadColumnaAsync(dto, alias);

            if (dto.EsGenerado)
            {
                await using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
                // The suggested talonario is awaited inside the argument list before ObtenerAsync
                // runs, and both calls share the same context.
                dto.NrocomPrevisto = await ComprobanteNrocomPrevistoHelper.ObtenerAsync(
                    db,
                    _pkSequenceService,
                    codigoComprobante,
                    await ObtenerTalonarioSugeridoAsync(db, codigoComprobante, dto.TalonarioPorDefecto, esContable: false),
                    dto.EsGenerado);
            }

            return dto;
        }

        public async Task<ComprobanteConfigDTO> GetConfigComprobanteContableAsync(string alias, string codigoComprobante)
        {
            Task<Dictionary<string, ComprobantesModel>> comprobantesTask = GetComprobantesAsync(alias);
            Task<Dictionary<string, ParametrosModel>> parametrosTask = GetParametrosAsync(alias);
            Task<Dictionary<string, bool>> permisosTask = GetPermisosUsuarioAsync(alias);

            await Task.WhenAll(comprobantesTask, parametrosTask, permisosTask);

            Dictionary<string, ComprobantesModel> comprobantes = await comprobantesTask;
            Dictionary<string, ParametrosModel> parametros = await parametrosTask;
            Dictionary<string, bool> permisos = await permisosTask;

            if (!TryGetComprobante(comprobantes, codigoComprobante, out ComprobantesModel com))
            {
                throw new InvalidOperationException($"Comprobante {codigoComprobante?.Trim()} no encontrado");
            }

            ComprobanteConfigDTO dto = new ComprobanteConfigDTO();
            FillComprobanteConfigBase(dto, com, com.Compor, parametros, permisos);

            // Tipo 1 takes Boole2 and Tipo 2 takes Boole1; a null flag or any other Tipo gives
            // false. If PREUNIDECI is absent, the DTO keeps its default.
            if (parametros.TryGetValue("PREUNIDECI", out ParametrosModel prPre))
            {
                dto.PrecioUnitarioSeisDecimales = com.Tipo switch
                {
                    1 => prPre.Boole2 ?? false,
                    2 => prPre.Boole1 ?? false,
                    _ => false
                };
            }

            await CompletarDatosUsuarioAsync(dto, alias);
            await CompletarNombreUnidadColumnaAsync(dto, alias);

            if (dto.AceptaDtosConIVA)
            {
                // Reads dto.UnidadNegocioUsuario as it stands after the user-data completion
                // above, so the order of these steps matters.
                dto.AceptaDtosConIVADescri = await ObtenerDescripcionCuentaComprasAsync(alias, codigoComprobante, dto.UnidadNegocioUsuario);
            }

            // Unlike the non-accounting variant, the context and the number detail are always
            // fetched here; EsGenerado is passed through for the helper to use.
            await using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
            short talSugerido = await ObtenerTalonarioSugeridoAsync(db, codigoComprobante, dto.TalonarioPorDefecto, esContable: true);

            ComprobanteNrocomPrevistoHelper.TalonarioPrevisto talonario = await ComprobanteNrocomPrevistoHelper.ObtenerDetalleAsync(
                db,
                _pkSequenceService,
                codigoComprobante,
                talSugerido,
                dto.EsGenerado);

            // The && chain short-circuits, so Talonarios is only queried for Tipo 1 with a nonzero
            // suggested talonario. That talonario must also have Tipimp equal to 1.
            dto.EsFiscal = com.Tipo == 1 && talSugerido != 0 &&
                await db.Talonarios.AsNoTracking().AnyAsync(t => t.Numero == talSugerido && t.Tipimp == 1);
            dto.NrocomPrevisto = talonario.Nrocom;
            dto.TalonarioNombre = talonario.TalonarioNombre;
            dto.EsElectronica = talonario.EsElectronica;
            dto.EsCaea = talonario.EsCaea;
            dto.AfipTesting = SabioAPI.Services.Afip.AfipAmbienteHelper.EsTesting(db);

            return dto;
        }

        /// <summary>
        /// Null or whitespace codes fail at once. Otherwise the trimmed code is tried as typed and
        /// then upper-cased, so " fa " first tries "fa" and then "FA". On failure com is null;
        /// callers throw before they dereference it.
        /// </summary>
        private static bool TryGetComprobante(
            Dictionary<string, ComprobantesModel> comprobantes,
            string? codigoComprobante,
            out ComprobantesModel? com)
        {
            com = null;
            if (string.IsNullOrWhiteSpace(codigoComprobante))
            {
                return false;
            }

            string codigo = codigoComprobante.Trim();
            if (comprobantes.TryGetValue(codigo, out com))
            {
                return true;
            }

            string upper = codigo.ToUpperInvariant();
            return comprobantes.TryGetValue(upper, out com);
        }

        public async Task<ComprobanteStockConfigDTO> GetConfigComprobanteStockAsync(string alias, string codigoComprobante)
        {
            Task<Dictionary<string, ComprobantesModel>> comprobantesTask = GetComprobantesAsync(alias);
            Task<Dictionary<string, ParametrosModel>> parametrosTask = GetParametrosAsync(alias);
            Task<Dictionary<string, bool>> permisosTask = GetPermisosUsuarioAsync(alias);

            await Task.WhenAll(comprobantesTask, parametrosTask, permisosTask);

            Dictionary<string, ComprobantesModel> comprobantes = await comprobantesTask;
            Dictionary<string, ParametrosModel> parametros = await parametrosTask;
            Dictionary<string, bool> permisos = await permisosTask;

            if (!TryGetComprobante(comprobantes, codigoComprobante, out ComprobantesModel com))
            {
                throw new InvalidOperationException($"Comprobante {codigoComprobante?.Trim()} no encontrado");
            }

            ComprobanteStockConfigDTO dto = new ComprobanteStockConfigDTO();
            FillComprobanteConfigBase(dto, com, com.Compor, parametros, permisos);
            // Obser1 is converted from RTF to plain text before it becomes the default
            // observation.
            dto.ObsolmedornDefault = RtfPlainTextHelper.ToPlainText(com.Obser1);
            // A missing Contra becomes an empty string, so the DTO never carries null here.
            dto.CodigoContra = com.Contra?.Trim() ?? string.Empty;
            return dto;
        }

        /// <summary>
        /// Comprueba directamente el código del comprobante; si no figura, hay permiso solo cuando todos los permisos están concedidos.
        /// </summary>
        private static bool TienePermisoComoEscritorio(Dictionary<string, bool> permisos, string codigo)
        {
            if (permisos.TryGetValue(codigo, out bool directo))
            {
                return directo;
            }

            // The Count guard matters because All over an empty dictionary returns true; without
            // it, a user with no permissions would be granted access.
            return permisos.Count > 0 && permisos.Values.All(v => v);
        }
    }
}
