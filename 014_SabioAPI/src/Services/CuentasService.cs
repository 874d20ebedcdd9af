/*
 * Handles creating, changing and deleting accounts and their pictures in a database chosen per
 * company. Each public method first reads the company alias from the caller's JWT and opens a
 * fresh context for that alias through the factory. Most methods catch failures, log them and
 * return them in a response DTO instead of throwing. Saves check number uniqueness, duplicate
 * CUITs and the CUIT check digit before writing, then append a use-case log entry when a code is
 * given and invalidate the accounts cache. Image methods keep an IMAGENES row and its IMG_CUENTAS
 * link consistent inside one transaction.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.IdentityModel.JsonWebTokens;
using Newtonsoft.Json;
using SabioAPI.Interfaces;
using SabioAPI.Services.Afip;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Cuentas;
using QuataTia.DTOs.Cuentas.ABM;
using SabioDbContext;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Security.Claims;

namespace SabioAPI.Services
{
    public partial class CuentasService : ServiceErrorBase, ICuentasService
    {
        private IAlcanceCuentaService _alcanceCuentaService;
        private readonly IHttpContextAccessor _contextAccessor;
        /// <summary>
        /// Builds a context for one company alias; every method here opens its own context and
        /// disposes it with await using.
        /// </summary>
        private readonly ISabioDbContextFactory _sabioDbContextFactory;
        private readonly ICuentasCorrientesService _cuentasCorrientesService;
        private readonly ICacheService _cacheService;
        /// <summary>
        /// Answers the DUPLICUIT permission check, which lets an alias keep more than one account
        /// of a type with the same CUIT.
        /// </summary>
        private readonly ISistemaConfigService _sistemaConfigService;
        private readonly IUseCaseEventLogService _useCaseEventLogService;
        /// <summary>
        /// Supplies the next IMAGENES primary key when GuardarImagenCuentaABMAsync has to create a
        /// new image row.
        /// </summary>
        private readonly IPkSequenceService _pkSequenceService;
        private readonly IAfipConstanciaService _afipConstanciaService;
        private readonly IVersionesService _versiones;

        private const string CachePrefixAbmLookups = "cuentas:abm:lookups:v2:";
        /// <summary>
        /// Tipo value stamped on every IMAGENES row created for an account picture.
        /// </summary>
        private const short TipoImagenCuenta = 3;
        private const string GeneradorCuentas = "GEN_CTA";
        private const string CachePrefixAltaRapida = "cuentas:altarapida:";
        private const short ValorPorDefectoEscritorio = 1;

        private const short CodivaIdentiCuit = 80;
        private const short CodivaIdentiCuil = 86;
        private const short CodivaIdentiDni = 96;
        private const short CodivaIdentiDniGlobal = 99;
        private const short RegIvaResponsableInscripto = 1;
        private const short RegIvaConsumidorFinal = 3;
        private const string CACHE_PREFIX_CLIENTES = "cuentas:clientes:";

        #region ABM Cuenta

        /// <summary>
        /// Builds the listing query, counts it, and pages it only when RegistrosPorPagina is
        /// positive. Example: 45 rows, 20 per page, Pagina 3 gives TotalPaginas = ceil(2.25) = 3,
        /// skips 40 rows and returns 5. A Pagina below 1 is treated as 1. A page past the end is
        /// not clamped and returns an empty Items list.
        /// </summary>
        public async Task<CuentaABMListadoResponseDTO> ConsultarABMAsync(CuentaABMFiltrosDTO filtros)
        {
            var response = new CuentaABMListadoResponseDTO();
            var alias = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }

            try
            {
                await using var db = _sabioDbContextFactory.CreateDbContext(alias);

                var query = BuildCuentasAbmQuery(db, filtros);

                // The count runs before Skip/Take, so TotalRegistros is the full row count and not
                // the size of the page.
                response.TotalRegistros = await query.CountAsync();

                int pagina = filtros.Pagina < 1 ? 1 : filtros.Pagina;
                int rpp = filtros.RegistrosPorPagina;
                if (rpp > 0)
                {
                    response.PaginaActual = pagina;
                    // Math.Max keeps TotalPaginas at 1 even when there are no rows at all.
                    response.TotalPaginas = Math.Max(1, (int)Math.Ceiling((double)response.TotalRegistros / rpp));
                    query = query.Skip((pagina - 1) * rpp).Take(rpp);
                }
                else
                {
                    // A RegistrosPorPagina of zero or less returns every row as one page.
                    response.PaginaActual = 1;
                    response.TotalPaginas = 1;
                }

                response.Items = await query.ToListAsync();
                return response;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en ConsultarABMAsync");
                response.Success = false;
                response.Error = CreateGenericError("No se pudo consultar las cuentas.", ex, 500);
                return response;
            }
        }

        /// <summary>
        /// Returns null in three cases: no alias, no account with that NUMINT, or a logged
        /// exception. Callers cannot tell these cases apart.
        /// </summary>
        public async Task<CuentaABMDetalleDTO?> ObtenerDetalleABMAsync(int numInt)
        {
            var alias = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(alias)) return null;

            try
            {
                await using var db = _sabioDbContextFactory.CreateDbContext(alias);
                return await ProjectCuentaDetalleAsync(db, numInt);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en ObtenerDetalleABMAsync para NUMINT {NumInt}", numInt);
                return null;
            }
        }

        public async Task<CuentaABMResponseDTO> GrabarABMAsync(CuentaABMGrabarRequestDTO request)
        {
            var response = new CuentaABMResponseDTO();
            var alias = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }

            if (request.Cuenta == null)
            {
                response.Success = false;
                response.Error = CreateParameterError("Datos de cuenta incompletos.");
                return response;
            }

            // A null Estado defaults to "M" (modify). Only "A" (create) and "M" are accepted after
            // trimming and upper-casing.
            var estado = (request.Estado ?? "M").Trim().ToUpperInvariant();
            if (estado != "A" && estado != "M")
            {
                response.Success = false;
                response.Error = CreateParameterError("Operación no válida.");
                return response;
            }

            // Mail addresses are validated before any database work. SonMailsValidos fills
            // mailsInvalidos by ref, and that text goes into the error message.
            if (!string.IsNullOrWhiteSpace(request.Cuenta.MAIL))
            {
                string mailsInvalidos = "";
                if (!FuncionesComunes.SonMailsValidos(request.Cuenta.MAIL, ref mailsInvalidos))
                {
                    response.Success = false;
                    response.Error = CreateParameterError(MensajeMailInvalido(mailsInvalidos));
                    return response;
                }
            }

            try
            {
                await using var db = _sabioDbContextFactory.CreateDbContext(alias);
                var usuari = TryGetUsuariFromJwt();

                // Create path. The checks run in order: number in use, duplicate CUIT, then check
                // digit. The first failure returns without writing anything.
                if (estado == "A")
                {
                    // Passing 0 as the NUMINT to exclude means any existing account of this tipo
                    // with the same number counts as a conflict.
                    if (await NumeroOcupadoAsync(db, request.Cuenta.TIPO, request.Cuenta.NUMERO, 0))
                    {
                        response.Success = false;
                        response.Error = CreateParameterError("Ese número ya está usado para este tipo de cuenta.");
                        return response;
                    }

                    var dupCuit = await ContarCuitDuplicadoAsync(db, request.Cuenta.CUIT, request.Cuenta.TIPO, 0);
                    // The permission lookup runs only when a duplicate was found, because of the
                    // short-circuit. Duplicates are rejected unless DUPLICUIT is granted for the
                    // alias.
                    if (dupCuit > 0 && !await _sistemaConfigService.TienePermisoAsync(alias, "DUPLICUIT"))
                    {
                        response.Success = false;
                        response.Error = CreateParameterError("Ya hay otra cuenta de este tipo con el mismo CUIT.");
                        return response;
                    }

                    if (await CuitConVerificadorMalAsync(db, request.Cuenta, cuitAnterior: null))
                    {
                        response.Success = false;
                        response.Error = CreateParameterError("El CUIT no es válido: revisá el último número.");
                        return response;
                    }

                    var entity = MapDetalleToEntity(request.Cuenta);
                    // The registration date is set to today only when the request did not provide
                    // one.
                    entity.Fecalt ??= DateTime.Today;
                    AplicarPasswd(entity, request, null);

                    // One SemaphoreSlim(1,1) per alias makes concurrent creations for the same
                    // company in this process assign numbers and insert one at a time. Different
                    // aliases do not block each other.
                    var semaforo = AltasPorEmpresa.GetOrAdd(alias, _ => new SemaphoreSlim(1, 1));
                    await semaforo.WaitAsync();
                    try
                    {
                        // Number assignment and insert both run while the semaphore is held. The
                        // earlier NumeroOcupadoAsync check ran before the semaphore was taken.
                        await AsignarNumerosAltaAsync(db, entity, request.Cuenta.NUMERO);
                        db.Cuentas.Add(entity);
                        await db.SaveChangesAsync();
                    }
                    finally
                    {
                        // Release sits in finally, so a failed SaveChanges never leaves the
                        // alias's semaphore held.
                        semaforo.Release();
                    }

                    // The log text is built from the saved entity, so it reflects the numbers
                    // assigned inside the lock.
                    var logAlt = ArmarObservLogAlta(entity);
                    if (!string.IsNullOrWhiteSpace(request.UseCaseCodigo))
                    {
                        await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(
                            db, usuari, request.UseCaseCodigo, logAlt, entity.Numint, entity.Cuit);
                    }

                    // The cache is cleared only after the save and any log append have completed.
                    await InvalidarCacheCuentasAsync(alias);

                    response.NumIntGenerado = entity.Numint;
                    response.Mensaje = "Cuenta guardada correctamente.";
                    return response;
                }

                // Modify path. The stored account is loaded tracked, so mapping onto it and
                // calling SaveChanges updates it in place.
                var existente = await db.Cuentas.FirstOrDefaultAsync(c => c.Numint == request.Cuenta.NUMINT);
                if (existente == null)
                {
                    response.Success = false;
                    response.Error = CreateNotFoundError("No se encontró la cuenta.");
                    return response;
                }

                // The account's own NUMINT is excluded, so keeping its current number is not a
                // conflict.
                if (await NumeroOcupadoAsync(db, request.Cuenta.TIPO, request.Cuenta.NUMERO, request.Cuenta.NUMINT))
                {
                    response.Success = false;
                    response.Error = CreateParameterError("Ese número ya está usado para este tipo de cuenta.");
                    return response;
                }

                // Unlike the create path, the stored CUIT is passed as the previous value, and the
                // check digit is tested before the duplicate count.
                if (await CuitConVerificadorMalAsync(db, request.Cuenta, existente.Cuit))
                {
                    response.Success = false;
                    response.Error = CreateParameterError("El CUIT no es válido: revisá el último número.");
                    return response;
                }

                // Counts other accounts of the same tipo with this CUIT, excluding the one being
                // edited.
                var dup = await ContarCuitDuplicadoAsync(db, request.Cuenta.CUIT, request.Cuenta.TIPO, request.Cuenta.NUMINT);
                if (dup > 0 && !await _sistemaConfigService.TienePermisoAsync(alias, "DUPLICUIT"))
                {
                    response.Success = false;
                    response.Error = CreateParameterError("Ya hay otra cuenta de este tipo con el mismo CUIT.");
                    return response;
                }

                // The snapshot and the old password are captured before MapDetalleOntoEntity
                // overwrites the tracked entity. The log needs the before state and AplicarPasswd
                // needs the old password.
                var snapshot = MapEntityToDetalle(existente);
                var pwdViejo = existente.Passwd;
                MapDetalleOntoEntity(request.Cuenta, existente);
                AplicarPasswd(existente, request, pwdViejo);
                await db.SaveChangesAsync();

                // The modification log compares the snapshot with the entity as it was saved,
                // re-mapped to the same DTO shape.
                var logMod = ArmarObservLogModificacion(snapshot, MapEntityToDetalle(existente), existente);
                if (!string.IsNullOrWhiteSpace(request.UseCaseCodigo))
                {
                    await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(
                        db, usuari, request.UseCaseCodigo, logMod, existente.Numint, existente.Cuit);
                }

                await InvalidarCacheCuentasAsync(alias);

                response.NumIntGenerado = existente.Numint;
                response.Mensaje = "Cuenta guardada correctamente.";
                return response;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en GrabarABMAsync");
                response.Success = false;
                response.Error = CreateGenericError("No se pudo guardar la cuenta.", ex, 500);
                CompletarMensajeRespuesta(response);
                return response;
            }
        }

        /// <summary>
        /// Deletes by NUMINT. Any exception from SaveChanges lands in the catch and is reported
        /// with a hint that the account may be in use.
        /// </summary>
        public async Task<CuentaABMResponseDTO> EliminarABMAsync(int numInt, string? useCaseElim)
        {
            var response = new CuentaABMResponseDTO();
            var alias = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }

            try
            {
                await using var db = _sabioDbContextFactory.CreateDbContext(alias);
                var entity = await db.Cuentas.FirstOrDefaultAsync(c => c.Numint == numInt);
                if (entity == null)
                {
                    response.Success = false;
                    response.Error = CreateNotFoundError("No se encontró la cuenta.");
                    return response;
                }

                // The snapshot is taken before Remove so the deletion log can describe the removed
                // row.
                var snapshot = MapEntityToDetalle(entity);
                db.Cuentas.Remove(entity);
                await db.SaveChangesAsync();

                var usuari = TryGetUsuariFromJwt();
                // The deletion is logged only when a use-case code is supplied. The in-memory
                // entity still provides its CUIT after removal.
                if (!string.IsNullOrWhiteSpace(useCaseElim))
                {
                    var logElim = ArmarObservLogEliminacion(snapshot);
                    await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(
                        db, usuari, useCaseElim, logElim, numInt, entity.Cuit);
                }

                await InvalidarCacheCuentasAsync(alias);

                response.Mensaje = "Cuenta eliminada correctamente.";
                return response;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en EliminarABMAsync NUMINT {NumInt}", numInt);
                response.Success = false;
                response.Error = CreateGenericError("No se pudo eliminar la cuenta. Verifique que no esté en uso.", ex, 500);
                CompletarMensajeRespuesta(response);
                return response;
            }
        }

        /// <summary>
        /// Delegates straight to the AFIP service, with no alias check or try/catch here, so its
        /// result and any exception pass through unchanged.
        /// </summary>
        public Task<CuentaABMInscripcionAfipDTO> ConsultarInscripcionAfipABMAsync(string? cuit)
            => _afipConstanciaService.ConsultarPersonaAsync(cuit);

        /// <summary>
        /// Returns 0 when there is no alias, when the CUIT is blank, or on a logged exception. A 0
        /// therefore also covers cases where nothing was checked.
        /// </summary>
        public async Task<int> ValidarCuitDuplicadoABMAsync(string? cuit, short tipo, int numIntExcluir)
        {
            var alias = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(alias) || string.IsNullOrWhiteSpace(cuit)) return 0;
            try
            {
                await using var db = _sabioDbContextFactory.CreateDbContext(alias);
                return await ContarCuitDuplicadoAsync(db, cuit, tipo, numIntExcluir);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en ValidarCuitDuplicadoABMAsync");
                return 0;
            }
        }

        /// <summary>
        /// Suggests max(NUMERO)+1 for the tipo. Example: numbers 1, 2 and 7 give 8. Null numbers
        /// are ignored, and no rows gives 1. The number is not reserved; GrabarABMAsync checks and
        /// assigns again when saving.
        /// </summary>
        public async Task<int> ObtenerProximoNumeroABMAsync(short tipo)
        {
            var alias = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(alias)) return 1;
            try
            {
                await using var db = _sabioDbContextFactory.CreateDbContext(alias);
                var max = await db.Cuentas.Where(c => c.Tipo == tipo).MaxAsync(c => (int?)c.Numero) ?? 0;
                return max + 1;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en ObtenerProximoNumeroABMAsync");
                // Errors and a missing alias both fall back to 1.
                return 1;
            }
        }

        #endregion

        #region Imagen cuenta (IMG_CUENTAS / IMAGENES)

        /// <summary>
        /// Stores or replaces the single picture linked to an account. Malformed base64 makes
        /// Convert.FromBase64String throw, and that is reported through the generic error below.
        /// </summary>
        public async Task<CuentaABMResponseDTO> GuardarImagenCuentaABMAsync(CuentaABMImagenDTO dto)
        {
            var response = new CuentaABMResponseDTO();
            var alias = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }

            if (dto.NumInt <= 0 || string.IsNullOrWhiteSpace(dto.ImagenBase64))
            {
                response.Success = false;
                response.Error = CreateParameterError("Imagen o cuenta no válida.");
                return response;
            }

            try
            {
                byte[] bytes = Convert.FromBase64String(dto.ImagenBase64);

                // Rejects a payload that decodes to zero bytes even though the string itself was
                // not blank.
                if (bytes.Length == 0)
                {
                    response.Success = false;
                    response.Error = CreateParameterError("La imagen está vacía.");
                    return response;
                }

                await using var db = _sabioDbContextFactory.CreateDbContext(alias);
                // The transaction runs inside the execution strategy so a retrying strategy can
                // repeat the whole unit. EF Core does not allow a user transaction outside it when
                // retries are enabled.
                var strategy = db.Database.CreateExecutionStrategy();
                return await strategy.ExecuteAsync(async () =>
                {
                    await using var tx = await db.Database.BeginTransactionAsync();

                    // If a link exists but its IMAGENES row is missing, a new image is created and
                    // the link is repointed to it.
                    var link = await db.Img_Cuentas.FirstOrDefaultAsync(x => x.Cuenta == dto.NumInt);
                    ImagenesModel? imagenEntity = null;
                    if (link != null)
                    {
                        imagenEntity = await db.Imagenes.FirstOrDefaultAsync(i => i.Numero == link.Imagen);
                    }

                    if (imagenEntity == null)
                    {
                        // The new image is saved right away so its Numero exists before a link row
                        // refers to it.
                        var nextNum = await _pkSequenceService.GetNextAsync<ImagenesModel>(db);
                        imagenEntity = new ImagenesModel
                        {
                            Numero = nextNum,
                            Tipo = TipoImagenCuenta,
                            Nombre = dto.NombreArchivo ?? $"Cuenta {dto.NumInt}",
                            Imagen = bytes
                        };
                        db.Imagenes.Add(imagenEntity);
                        await db.SaveChangesAsync();

                        if (link == null)
                        {
                            db.Img_Cuentas.Add(new Img_CuentasModel
                            {
                                Cuenta = dto.NumInt,
                                Imagen = imagenEntity.Numero
                            });
                        }
                        else
                        {
                            // Repoints the existing link at the newly created image.
                            link.Imagen = imagenEntity.Numero;
                        }
                    }
                    else
                    {
                        // Updating in place replaces the bytes but keeps the old name unless a
                        // non-blank new one is sent.
                        imagenEntity.Imagen = bytes;
                        if (!string.IsNullOrWhiteSpace(dto.NombreArchivo))
                        {
                            imagenEntity.Nombre = dto.NombreArchivo;
                        }
                    }

                    await db.SaveChangesAsync();
                    // The commit happens before the log append, so the log entry is written
                    // outside the transaction.
                    await tx.CommitAsync();

                    var usuari = TryGetUsuariFromJwt();
                    // Both save and delete log under the fixed code PONEIMAGEN, with no CUIT.
                    await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(
                        db, usuari, "PONEIMAGEN",
                        $"Imagen actualizada para cuenta NUMINT={dto.NumInt}", dto.NumInt, null);

                    response.Mensaje = "Imagen guardada correctamente.";
                    return response;
                });
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en GuardarImagenCuentaABMAsync");
                response.Success = false;
                response.Error = CreateGenericError("No se pudo guardar la imagen.", ex, 500);
                CompletarMensajeRespuesta(response);
                return response;
            }
        }

        public async Task<CuentaABMResponseDTO> EliminarImagenCuentaABMAsync(int numInt)
        {
            var response = new CuentaABMResponseDTO();
            var alias = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }

            try
            {
                await using var db = _sabioDbContextFactory.CreateDbContext(alias);
                var strategy = db.Database.CreateExecutionStrategy();
                return await strategy.ExecuteAsync(async () =>
                {
                    await using var tx = await db.Database.BeginTransactionAsync();

                    var link = await db.Img_Cuentas.FirstOrDefaultAsync(x => x.Cuenta == numInt);
                    // No link means nothing is written. The transaction is disposed without commit
                    // and the call still reports success.
                    if (link == null)
                    {
                        response.Mensaje = "No había imagen asociada.";
                        return response;
                    }

                    var imgNum = link.Imagen;
                    // The link is removed and saved first, then the image row, all within the same
                    // transaction.
                    db.Img_Cuentas.Remove(link);
                    await db.SaveChangesAsync();

                    var img = await db.Imagenes.FirstOrDefaultAsync(i => i.Numero == imgNum);
                    // A link that points to a missing image row is tolerated; only the link is
                    // removed.
                    if (img != null)
                    {
                        db.Imagenes.Remove(img);
                    }
                    await db.SaveChangesAsync();
                    await tx.CommitAsync();

                    var usuari = TryGetUsuariFromJwt();
                    await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(
                        db, usuari, "PONEIMAGEN",
                        $"Imagen eliminada para cuenta NUMINT={numInt}", numInt, null);

                    response.Mensaje = "Imagen eliminada correctamente.";
                    return response;
                });
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en EliminarImagenCuentaABMAsync");
                response.Success = false;
                response.Error = CreateGenericError("No se pudo eliminar la imagen.", ex, 500);
                CompletarMensajeRespuesta(response);
                return response;
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Reads the account without tracking and maps it to the detail DTO. Returns null when no
        /// row has this NUMINT.
        /// </summary>
        private static async Task<CuentaABMDetalleDTO?> ProjectCuentaDetalleAsync(SabioDbContext.SabioDbContext db, int numInt)
        {
            var c = await db.Cuentas.AsNoTracking().FirstOrDefaultAsync(x => x.Numint == numInt);
            if (c == null) return null;

            var dto = MapEntityToDetalle(c);
            if (dto.FECNAC.HasValue)
            {
                var birth = dto.FECNAC.Value.Date;
                // Age is whole elapsed days divided by 365.0, truncated. Example: 10,000 days
                // gives 27.39, which becomes 27.
                dto.EDAD = (int)((DateTime.Today - birth).TotalDays / 365.0);
            }

            await EnriquecerNombresDetalleAsync(db, c, dto);
            return dto;
        }

        /// <summary>
        /// Cuentas del ABM ordenadas por tipo y número, proyectadas al detalle que lista la grilla.
        /// </summary>
        private static IQueryable<CuentaABMDetalleDTO> BuildCuentasAbmQuery(SabioDbContext.SabioDbContext db, CuentaABMFiltrosDTO filtros)
        {
            // Ordering is applied before the projection, so the paging in ConsultarABMAsync sees a
            // deterministic tipo-then-numero order. A null Numero is projected as 0.
            return db.Cuentas.AsNoTracking().OrderBy(c => c.Tipo).ThenBy(c => c.Numero)
                .Select(c => new CuentaABMDetalleDTO
                {
                    NUMINT = c.Numint, TIPO = c.Tipo, NUMERO = c.Numero ?? 0, NOMBRE = c.Nombre, DENOMI = c.Denomi,
                    DOMICI = c.Domici, LOCALI = c.Locali, TELEFO = c.Telefo, MAIL = c.Mail, CUIT = c.Cuit
                });
        }

        #endregion
    }
}
