/*
 * Exports the data of one voucher (comprobante) and reads its automatic-entry lines and change
 * log, each against a database context opened for the alias from TryGetAliasFromJwt. Each public
 * method returns an empty result if there is no alias, so nothing is queried. ExportarAsync
 * gathers the voucher header, its automatic-entry lines and its linked talonarios. It shapes them
 * into one DTO. Line mapping goes through MapToItemDTO, so the export and GetAutoasientoItemsAsync
 * build the same per-line fields.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs;
using QuataTia.DTOs.Configuration;
using SabioDbContext;
using SabioAPI.Interfaces;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace SabioAPI.Services
{
    public sealed partial class ComprobantesAdminService : ServiceErrorBase, IComprobantesAdminService

    {
        /// <summary>
        /// Returns null both when there is no alias and when the voucher is not found, so callers
        /// cannot tell the two cases apart.
        /// </summary>
        public async Task<ComprobanteExportDTO?> ExportarAsync(string codigo, CancellationToken cancellationToken = default)
        {
            var alias = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(alias)) return null;
            // Normalizes the code before every lookup below, so " ab1 " becomes "AB1". A null code
            // becomes an empty string and then matches nothing.
            codigo = (codigo ?? "").Trim().ToUpperInvariant();
            // The context is disposed when the method ends, so every query must finish before
            // returning.
            await using var context = _sabioDbContextFactory.CreateDbContext(alias);
            var comprobante = await context.Comprobantes.AsNoTracking().FirstOrDefaultAsync(c => c.Codigo == codigo, cancellationToken);
            if (comprobante == null) return null;
            var autoasientos = await context.Autoasiento.AsNoTracking().Where(a => a.Compro == codigo).ToListAsync(cancellationToken);
            var talonLinks = await context.Comproxtal.AsNoTracking().Where(x => x.Compro == codigo).ToListAsync(cancellationToken);
            // The talonario numbers from the links feed a single IN-style query, which avoids one
            // lookup per link.
            var numeros = talonLinks.Select(v => v.Talona).ToList();
            var talonMap = await context.Talonarios.AsNoTracking().Where(t => numeros.Contains(t.Numero)).ToDictionaryAsync(t => t.Numero, t => t, cancellationToken);
            // Lines are grouped by business unit and ordered by it. Each line passes through
            // MapToItemDTO and is copied into the save-shape DTO, with a null NroVinculado or
            // NroRelIgual becoming 0. A link whose talonario is missing or has a blank name is
            // dropped. With links to talonarios 5 and 9 where only 5 exists, only 5 is exported.
            var dto = new ComprobanteExportDTO
            {
                Cabecera = MapToDto(comprobante),
                Autoasientos = autoasientos.GroupBy(a => a.Unineg).Select(g => new AutoasientoSaveDTO
                {
                    Compro = codigo,
                    Unineg = g.Key,
                    Items = g.Select(a => MapToItemDTO(a)).Select(i => new AutoasientoLineDTO
                    {
                        Codimp = i.Codimp, Orden = i.Orden, Tipo = i.Tipo, Cuenta = i.Cuenta, Cencos = i.Cencos, Debe = i.Debe, Haber = i.Haber,
                        Vinculado = i.Vinculado, IndiceVinc = i.IndiceVinc, NroVinculado = i.NroVinculado ?? 0, NroRelIgual = i.NroRelIgual ?? 0,
                        OtrasDependencias = i.OtrasDependencias, Reemplazar = i.Reemplazar, Disparador = i.Disparador,
                        Unidadreemped = i.Unidadreemped, Cenilla = i.Cenilla, Referencia = i.Referencia
                    }).ToList()
                }).OrderBy(x => x.Unineg).ToList(),
                Talonarios = talonLinks.Select(v => new ComprobanteExportTalonarioDTO
                {
                    Numero = v.Talona,
                    Nombre = talonMap.TryGetValue(v.Talona, out var t) ? t.Nombre : string.Empty,
                    Letra = v.Letra,
                    Formatofiscal = v.FormatoFiscal,
                    Cohabilitada = v.Cohabilitada
                }).Where(x => !string.IsNullOrWhiteSpace(x.Nombre)).ToList()
            };
            return dto;
        }

        public async Task<List<AutoasientoItemDTO>> GetAutoasientoItemsAsync(string compro, short unineg, CancellationToken cancellationToken = default)
        {
            var alias = TryGetAliasFromJwt();
            // Returns an empty list rather than null, unlike ExportarAsync.
            if (string.IsNullOrEmpty(alias)) return new();
            await using var context = _sabioDbContextFactory.CreateDbContext(alias);
            // Unlike ExportarAsync, compro is used as given, without trimming or upper-casing.
            return await context.Autoasiento.AsNoTracking().Where(a => a.Compro == compro && a.Unineg == unineg).Select(a => MapToItemDTO(a)).ToListAsync(cancellationToken);
        }

        public async Task<List<ComprobanteLogDTO>> ListarHistorialAsync(string codigo, int max = 100, CancellationToken cancellationToken = default)
        {
            var alias = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(alias)) return new();
            await using var context = _sabioDbContextFactory.CreateDbContext(alias);
            // Matches Pktext against codigo exactly as passed and keeps the newest max entries,
            // ordered by Hora descending.
            var logs = await context.Logs.AsNoTracking().Where(l => l.Pktext == codigo).OrderByDescending(l => l.Hora).Take(max).ToListAsync(cancellationToken);
            // Loads every user into a dictionary keyed by number so that names are resolved in
            // memory, not per log row.
            var usuarios = await context.Usuarios.AsNoTracking().ToDictionaryAsync(u => u.Numero, u => u.Nombre, cancellationToken);
            // A log with Usuari of 0 or less, or an unknown user number, gets an empty
            // UsuarioNombre.
            return logs.Select(l => new ComprobanteLogDTO { Hora = l.Hora, Observ = l.Observ, UsuarioNombre = l.Usuari > 0 && usuarios.TryGetValue(l.Usuari, out var usr) ? usr : string.Empty, Casous = l.Casous, Numero = l.Numero, Fecha = l.Fecha, Usuari = l.Usuari }).ToList();
        }

        /// <summary>
        /// Una línea de autoasiento como la lista ListarAutoasientosAsync, sin los nombres que esa
        /// lista resuelve aparte (centro de costo, imputación contable, herencia de la unidad 0).
        /// </summary>
        private static AutoasientoItemDTO MapToItemDTO(AutoasientoModel a) => new()
        {
            Compro = a.Compro,
            Unineg = a.Unineg,
            Tipo = (a.Tipo ?? "D").ToUpperInvariant(),
            Codimp = a.Codimp,
            Cuenta = a.Cuenta,
            Orden = a.Orden ?? 0,
            Cencos = a.Cencos,
            Debe = Comun.BuleanoCer(a.Debe),
            Haber = Comun.BuleanoCer(a.Haber),
            Vinculado = a.Vinculad,
            IndiceVinc = a.Indice_Vin ?? 0,
            NroVinculado = a.Nrovinc,
            NroRelIgual = a.Nrorelig,
            OtrasDependencias = a.Dparc,
            Reemplazar = a.Reemplaz,
            Disparador = a.Disparad,
            Unidadreemped = a.Unidadreemp,
            Cenilla = a.Cenilla,
            Referencia = a.Referencia
        };
    }
}
