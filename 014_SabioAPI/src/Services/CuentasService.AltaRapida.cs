/*
 * Creates an account quickly for the company named in the caller's JWT. AltaRapidaAsync checks the
 * name, the mail, the account type, the VAT condition and the document number. It rejects a CUIT
 * that already exists within the same type unless the caller asked to duplicate it and holds
 * DUPLICUIT, and it saves while holding a per-company semaphore. ArmarDetalleAltaRapidaAsync turns
 * the checked input into an ABM detail, and GrabarAltaCuentaAsync maps it, numbers it, saves it
 * and logs the use case. When the request carries a Clave, a successful response is cached under
 * it, so repeating that request returns the stored result without creating a second account.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Comunes;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol.Server;
using QuataTia.DTOs.Cuentas;
using QuataTia.DTOs.Cuentas.ABM;
using QuataTia.DTOs.DTOModels;
using QuataTia.Tools;
using SabioAPI.Interfaces;
using Microsoft.AspNetCore.SignalR;
using RalbeTia.Sdk;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.Extensions.Options;
using Microsoft.SemanticKernel;
using SabioDbContext;
namespace SabioAPI.Services
{
    public partial class CuentasService : ServiceErrorBase, ICuentasService
    {
        public async Task<CuentaAltaRapidaResponseDTO> AltaRapidaAsync(
            CuentaAltaRapidaRequestDTO request)
        {
            var responseAlta = new CuentaAltaRapidaResponseDTO();
            // The company alias drives the cache key, the lock and the database context, so
            // without it the method returns before touching any of them.
            var empresa = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(empresa))
            {
                responseAlta.Success = false;
                responseAlta.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return responseAlta;
            }

            var claveNorm = (request.Clave ?? "").Trim();
            // A blank Clave means no cache key, no lookup and no storing. For example, company
            // "acme" with Clave " x1 " gives the prefix followed by "acme:x1".
            string cacheKey = claveNorm.Length > 0
                ? CachePrefixAltaRapida + empresa + ":" + claveNorm
                : null;
            if (cacheKey != null)
            {
                // A hit returns the earlier successful response unchanged, before any validation
                // or locking.
                var cached = await _cacheService.GetAsync<CuentaAltaRapidaResponseDTO>(cacheKey);
                if (cached != null) return cached;
            }

            var nAlta = (request.Nombre ?? "").Trim();
            if (nAlta.Length == 0)
                return Rechazo(responseAlta, "Falta la razón social o el apellido y nombre.");
            // Longer names are cut to their first 100 characters instead of being rejected.
            if (nAlta.Length > 100) nAlta = nAlta.Substring(0, 100);
            // El Mail (opcional) se valida antes de grabar.
            if (!string.IsNullOrWhiteSpace(request.Mail))
            {
                string motivoMail = "";
                // SonMailsValidos writes the reason into motivoMail through ref, and that reason
                // is used in the rejection text.
                if (!FuncionesComunes.SonMailsValidos(request.Mail, ref motivoMail))
                    return Rechazo(responseAlta, MensajeMailInvalido(motivoMail));
            }

            // Un lock POR EMPRESA (no compartido entre clientes) — asi un cliente nunca
            // espera al alta de otro.
            var gate = AltasPorEmpresa.GetOrAdd(empresa, _ => new SemaphoreSlim(1, 1));
            // Entries created through GetOrAdd stay in the dictionary and are reused on later
            // calls for the same company. The wait happens before the try, so the finally only
            // releases a semaphore that was actually acquired.
            await gate.WaitAsync();
            try
            {
                // The context is built for this company's alias and disposed when the try block
                // ends, whichever way it ends.
                await using var db = _sabioDbContextFactory.CreateDbContext(empresa);

                // Lectura de solo consulta -> AsNoTracking.
                bool tipoValido = await db.Tipocuenta.AsNoTracking()
                    .AnyAsync(t => t.Numero == request.Tipo);
                if (!tipoValido) return Rechazo(responseAlta, "Elegí el tipo de cuenta.");

                // El servicio solo exige que venga una opción conocida de Regiva.
                var regiva = await db.Regiva.AsNoTracking()
                    .Where(r => r.Numero == request.RegIva)
                    .Select(r => new { r.Numero, r.Identi })
                    .FirstOrDefaultAsync();
                if (regiva == null) return Rechazo(responseAlta, "Elegí la condición de IVA.");

                var identificadores = await db.Identificadores.AsNoTracking()
                    .Select(i => new { i.Numero, i.Nombre, i.Codiva })
                    .ToListAsync();

                // Returns the Numero of the first identificador whose Codiva equals the given
                // code, or 0 when none matches, because FirstOrDefault yields 0 for short.
                short RegivaPorCodigoAfip(short codigoAfip) =>
                    identificadores.Where(i => i.Codiva == codigoAfip)
                        .Select(i => i.Numero)
                        .FirstOrDefault();

                // A positive Identi from the request wins; otherwise the VAT condition's default
                // is used, and a null default becomes 0.
                short identi = request.Identi > 0
                    ? request.Identi
                    : (regiva.Identi ?? (short)0);

                // For VAT condition 1, the identificador with Codiva 80 replaces whatever was
                // chosen, but only when such a row exists.
                if (regiva.Numero == 1 && RegivaPorCodigoAfip(80) > 0)
                    identi = RegivaPorCodigoAfip(80);
                if (regiva.Numero == 3)
                {
                    short zonaCemento = RegivaPorCodigoAfip(96);
                    short numericoNormal = RegivaPorCodigoAfip(99);
                    short monotributoNumerico = RegivaPorCodigoAfip(86);
                    // For VAT condition 3, identi is kept only if it matches one of the three
                    // looked-up identificadores. Otherwise it becomes the Codiva 96 one: identi 5
                    // with lookups 2, 0 and 0 becomes 2. If that lookup is 0, identi stays as it
                    // was and must pass the check below.
                    if (identi != zonaCemento && (numericoNormal == 0 || identi != numericoNormal)
                        && (monotributoNumerico == 0 || identi != monotributoNumerico))
                    {
                        if (zonaCemento > 0) identi = zonaCemento;
                    }
                }

                // An identi that matches no identificador row, including 0, is rejected here.
                var tipoIdent = identificadores.FirstOrDefault(i => i.Numero == identi);
                if (tipoIdent == null) return Rechazo(responseAlta, "Elegí el tipo de documento.");
                string digitos = CuitHelper.SoloDigitos(request.Cuit);
                // Si el documento es CUIT/CUIL, el numero debe venir y tener el digito
                // verificador valido. El error marca si lo que falta es el CUIT o el CUIL.
                var esCuil = tipoIdent.Codiva == 86;
                // A document counts as CUIT/CUIL when its Codiva is 86, which is labelled CUIL, or
                // when its name contains "CUIT" in any case.
                var esCuitCuil = esCuil
                    || (tipoIdent.Nombre ?? "").Contains("CUIT", StringComparison.OrdinalIgnoreCase);
                string cuitGrabado;
                if (esCuitCuil)
                {
                    var etiqueta = esCuil ? "CUIL" : "CUIT";
                    if (digitos.Length == 0) return Rechazo(responseAlta, $"Falta el {etiqueta}.");
                    if (!CuitHelper.EsCuitValido(digitos))
                        return Rechazo(responseAlta, $"El {etiqueta} no es válido: revisá el último número.");
                    // Only CUIT/CUIL numbers pass the check digit and are reformatted for storage.
                    // Other documents keep their bare digits, or null when there are none.
                    cuitGrabado = CuitHelper.FormatearParaGrabar(digitos);
                }
                else
                {
                    // Otros identificadores (DNI/Documento, Otro): el número no necesita check.
                    cuitGrabado = digitos.Length > 0 ? digitos : null;
                }

                // Duplicates are looked for only when digits were given, and only among accounts
                // of the same Tipo. Stored values are compared with dashes removed and trimmed.
                if (digitos.Length > 0)
                {
                    // Ordering by Habili == true puts accounts not marked enabled first (false
                    // before true), then the lowest Numint, so that account is the one reported.
                    var existente = await db.Cuentas.AsNoTracking()
                        .Where(c => c.Tipo == request.Tipo
                                 && c.Cuit != null
                                 && c.Cuit.Replace("-", "").Trim() == digitos)
                        .OrderBy(c => c.Habili == true)
                        .ThenBy(c => c.Numint)
                        .Select(c => new { c.Numint, c.Nombre })
                        .FirstOrDefaultAsync();
                    if (existente != null)
                    {
                        // The permission lookup only runs when the request asks to duplicate,
                        // because && short-circuits.
                        var permisoDupliCuit = request.DuplicarCuit
                            && await _sistemaConfigService.TienePermisoAsync(empresa, "DUPLICUIT");
                        if (!permisoDupliCuit)
                        {
                            responseAlta.Success = false;
                            responseAlta.Error = CreateParameterError(request.DuplicarCuit
                                ? "Su usuario no puede crear otra cuenta con un CUIT que ya existe (DUPLICUIT)."
                                : $"Ya hay una cuenta con ese CUIT: {(existente.Nombre ?? "").Trim()}.");
                            // The existing account's number and name go back alongside the error
                            // so the caller can point to that account.
                            responseAlta.NumIntExistente = existente.Numint;
                            responseAlta.NombreExistente = (existente.Nombre ?? "").Trim();
                            return responseAlta;
                        }
                    }
                }

                var detalle = await ArmarDetalleAltaRapidaAsync(
                    db, empresa, request, nAlta, regiva.Numero, identi, cuitGrabado);
                var usuari = TryGetUsuariFromJwt();
                // A blank use case code means GrabarAltaCuentaAsync saves without writing a use
                // case log.
                string useCaseAbm = await CuentasAbmPermisos.DeTipoAsync(db, request.Tipo);

                CuentasModel entity = null;
                // The execution strategy may run the delegate again on retryable failures. entity
                // is assigned inside it so the result survives the closure.
                await db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
                {
                    entity = await GrabarAltaCuentaAsync(
                        db, detalle, empresa, useClienteMejorado: true, useCaseAbm);
                });
                // Cached account data for the company is cleared only after the save has
                // succeeded.
                await InvalidarCacheCuentasAsync(empresa);

                var dto = MapCuentasModelToCuentaClienteDTO(entity);
                await CompletarNombresAsync(db, new List<CuentaClienteDTO> { dto });

                responseAlta.NumInt = entity.Numint;
                responseAlta.Numero = entity.Numero;
                responseAlta.Nombre = entity.Nombre;
                responseAlta.Cuenta = dto;
                if (cacheKey != null)
                    await _cacheService.SetAsync(cacheKey, responseAlta, CacheAltaRapida);
                return responseAlta;
            }
            catch (Exception ex)
            {
                // Any exception, including one from saving, becomes a generic error with status
                // 500, and the finally still releases the company lock.
                MyLogger.logger.Error(ex, "Error en AltaRapidaAsync");
                responseAlta.Success = false;
                responseAlta.Error = CreateGenericError("No se pudo crear la cuenta.", ex, 500);
                return responseAlta;
            }
            finally
            {
                gate.Release();
            }
        }
            /// <summary>
        /// Arma la cuenta a grabar con los datos del pedido de alta rápida ya validados.
        /// </summary>
        private Task<CuentaABMDetalleDTO> ArmarDetalleAltaRapidaAsync(SabioDbContext.SabioDbContext db,
            string alias, CuentaAltaRapidaRequestDTO r, string nombre, short regiva, short identi, string cuit)
        {
            // The detail is built synchronously and returned as an already-completed task. A
            // Locali that is not positive becomes null, and a null cuit is stored as an empty
            // string.
            return Task.FromResult(new CuentaABMDetalleDTO
            {
                TIPO = r.Tipo, NOMBRE = nombre, DENOMI = r.Denomi, DOMICI = r.Domici, CODPOS = r.CodPos,
                LOCALI = r.Locali > 0 ? r.Locali : null, TELEFO = r.Telefo, MOVIL = r.Movil, MAIL = r.Mail,
                REGIVA = regiva, IDENTI = identi, CUIT = cuit ?? string.Empty, INGBRU = r.IngBru,
                REGIBR = r.RegIbr, REGGAN = r.RegGan, CONGAN = r.ConGan, CATEGO = r.Catego, ACTIVI = r.Activi,
                ZONA = r.Zona, VENDED = r.Vended, LIMCTA = r.LimCta, ALIIBR = r.AliIbr, OBSERV = r.Observ
            });
        }

        /// <summary>
        /// Graba la cuenta nueva como el alta del ABM: numeración dentro del tipo, fecha de alta y
        /// registro del caso de uso.
        /// </summary>
        private async Task<CuentasModel> GrabarAltaCuentaAsync(SabioDbContext.SabioDbContext db,
            CuentaABMDetalleDTO detalle, string empresa, bool useClienteMejorado, string useCaseAbm)
        {
            var entity = MapDetalleToEntity(detalle);
            // The alta date is set to today only when mapping left it null.
            entity.Fecalt ??= DateTime.Today;
            // Numbers are assigned before Add and SaveChanges so the new row is written with them.
            await AsignarNumerosAltaAsync(db, entity, detalle.NUMERO);
            db.Cuentas.Add(entity);
            // Saving first makes Numint available to the log call below.
            await db.SaveChangesAsync();
            if (!string.IsNullOrWhiteSpace(useCaseAbm))
                await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(
                    db, TryGetUsuariFromJwt(), useCaseAbm, ArmarObservLogAlta(entity), entity.Numint, entity.Cuit);
            return entity;
        }
    }
}
