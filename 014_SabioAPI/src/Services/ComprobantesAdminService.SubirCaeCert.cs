/*
 * Validates an uploaded PFX certificate and stores it as base64 in a per-company parameter row. It
 * also provides a logging helper whose failures never reach its caller. The upload path runs in a
 * fixed order: resolve the company alias from the JWT, require a supervisor, read the stream into
 * memory, check its size, load the PFX and require a private key. It then re-exports the
 * certificate, upserts the parameter row, invalidates the parameters cache and maps the row to the
 * result DTO. Both methods rely on shared class members such as CaeCertMaxBytes, CaeCertCodigo and
 * CaeCertPasswordDefault.
 */
using System.Security.Cryptography.X509Certificates;
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Configuration;
using SabioDbContext;

namespace SabioAPI.Services;

public sealed partial class ComprobantesAdminService : ServiceErrorBase, IComprobantesAdminService
{
    /// <summary>
    /// Failures come back as a DTO with Success false rather than as exceptions. Anything thrown
    /// inside the try block is logged and turned into a generic error.
    /// </summary>
    public async Task<CaeCertMetaDTO> SubirCaeCertAsync(
        Stream archivo,
        string? password,
        CancellationToken cancellationToken = default)
    {
        var alias = TryGetAliasFromJwt();
        if (string.IsNullOrEmpty(alias))
            return new CaeCertMetaDTO
            {
                Success = false,
                Error = CreateUnauthorizedError("No se pudo identificar la empresa.")
            };

        // Authorization is checked before the file is read, so callers who are not supervisors
        // never cause the stream to be buffered.
        if (!await _sistemaConfigService.EsUsuarioSupervisorAsync(alias))
            return new CaeCertMetaDTO
            {
                Success = false,
                Error = CreateGenericError("Solo un administrador puede realizar esta acción.", null, 403)
            };

        if (archivo == null)
            return new CaeCertMetaDTO
            {
                Success = false,
                Error = CreateParameterError("Debe seleccionar un archivo PFX.")
            };

        try
        {
            // The whole stream is copied into memory before the size limit is checked, so an
            // oversized upload is fully read before it is rejected.
            await using var ms = new MemoryStream();
            await archivo.CopyToAsync(ms, cancellationToken);

            var bytes = ms.ToArray();
            if (bytes.Length == 0)
                return new CaeCertMetaDTO
                {
                    Success = false,
                    Error = CreateParameterError("El archivo PFX está vacío.")
                };

            if (bytes.Length > CaeCertMaxBytes)
                return new CaeCertMetaDTO
                {
                    Success = false,
                    Error = CreateParameterError("El certificado supera el tamaño máximo permitido (2 MB).")
                };

            // When loading fails, cert is null and errorPfx holds the message returned to the
            // user.
            var cert = CargarPfx(bytes, password, out var errorPfx);
            if (cert == null)
                return new CaeCertMetaDTO
                {
                    Success = false,
                    Error = CreateParameterError(errorPfx)
                };

            if (!cert.HasPrivateKey)
            {
                // Disposal here is explicit because the using block further down has not been
                // entered yet; the export failure path does the same.
                cert.Dispose();
                return new CaeCertMetaDTO
                {
                    Success = false,
                    Error = CreateParameterError("El archivo no contiene la clave privada. Exporte el certificado desde AFIP incluyéndola (.pfx / .p12), no solo el .crt.")
                };
            }

            try
            {
                // The stored bytes are replaced by a re-export protected with the class default
                // password. This makes the saved blob independent of the password the user typed.
                // Export throws when the private key is not exportable.
                bytes = cert.Export(X509ContentType.Pfx, CaeCertPasswordDefault);
            }
            catch (Exception ex)
            {
                cert.Dispose();
                MyLogger.logger.Error(ex, "SubirCaeCertAsync: no se pudo reexportar el PFX");
                return new CaeCertMetaDTO
                {
                    Success = false,
                    Error = CreateParameterError("El certificado se leyó pero su clave privada no es exportable, así que no puede usarse para facturar.")
                };
            }

            using (cert)
            {
                await using var db = _sabioDbContextFactory.CreateDbContext(alias);

                // Takes the company with the lowest Numero. Its number keys the parameter row, and
                // its Cuit goes into the result.
                var emp = await db.Empresas
                    .AsNoTracking()
                    .OrderBy(e => e.Numero)
                    .Select(e => new { e.Numero, e.Cuit })
                    .FirstOrDefaultAsync(cancellationToken);

                if (emp == null)
                    return new CaeCertMetaDTO
                    {
                        Success = false,
                        Error = CreateNotFoundError("No se encontró la empresa del alias.")
                    };

                // This query is tracked, unlike the one above, so edits to an existing row are
                // saved. A missing row is added instead, which makes this an upsert.
                var param = await db.Parametros.FirstOrDefaultAsync(
                    p => p.Empres == emp.Numero && p.Codigo == CaeCertCodigo,
                    cancellationToken);

                if (param == null)
                {
                    param = new ParametrosModel
                    {
                        Empres = emp.Numero,
                        Codigo = CaeCertCodigo,
                        Descri = "Certificado PFX AFIP",
                    };
                    db.Parametros.Add(param);
                }

                param.Texto1 = cert.Subject;
                param.Fecha1 = cert.NotBefore;
                param.Fecha2 = cert.NotAfter;
                // Memo1 receives the re-exported bytes, not the original upload.
                param.Memo1 = Convert.ToBase64String(bytes);

                await db.SaveChangesAsync(cancellationToken);
                // The cache is invalidated only after the save succeeds, so later reads of the
                // parameters see the new certificate.
                await _sistemaConfigService.InvalidateParametrosCacheAsync(alias);

                return MapCaeCertMeta(param, emp.Cuit);
            }
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "SubirCaeCertAsync");
            return new CaeCertMetaDTO
            {
                Success = false,
                Error = CreateGenericError("No se pudo guardar el certificado PFX.", ex, TopeCircuito)
            };
        }
    }

    /// <summary>
    /// Logging errors are caught and written as warnings, so a failed audit entry never breaks the
    /// operation that requested it.
    /// </summary>
    private async Task TryInsertLogAsync(
        SabioDbContext.SabioDbContext db,
        string casous,
        string observ,
        object? pkRef,
        CancellationToken cancellationToken)
    {
        try
        {
            // Only short and int keys become pknume, and a string key becomes pktext. For example,
            // short 5 gives pknume 5 with pktext null, "A1" gives pknume null with pktext "A1",
            // and any other type leaves both null.
            int? pkInt = pkRef switch
            {
                short s => s,
                int i => i,
                _ => null,
            };

            await _useCaseEventLog.AppendLogWithUseCaseCodeAsync(
                db,
                TryGetUsuarioFromJwt(),
                casous,
                observ.Length > 10000 ? observ[..10000] : observ,
                pknume: pkInt,
                pktext: pkRef as string,
                cancellationToken);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "TryInsertLogAsync omitido para {Casous}", casous);
        }
    }
}
