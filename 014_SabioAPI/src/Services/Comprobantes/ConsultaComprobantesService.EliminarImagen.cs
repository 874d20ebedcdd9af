/*
 * Removes the link between an image and an accounting or non-accounting voucher in the tenant
 * database named by the caller's "Alias" claim. It first checks two permissions and validates the
 * request, then deletes the row inside a transaction run through the context's execution strategy.
 * After the commit it writes a use-case log entry when the caller's UserId claim parses to a
 * positive short. Validation failures and exceptions raised during the delete return a response
 * DTO with Success false, and helpers here build error responses, sniff image MIME types and shape
 * voucher query rows.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Helpers;
using SabioAPI.Interfaces;
using QuataTia.DTOs;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes
{
    public partial class ConsultaComprobantesService : IConsultaComprobantesService
    {
        /// <summary>
        /// Checks run in a fixed order: alias, PONEIMAGEN, ELIMIMAGEN, then request shape. Each
        /// failure returns early through ErrorAccionImagen with a 400 error and never touches the
        /// database.
        /// </summary>
        public async Task<ConsultaComprobanteAccionResponseDTO> EliminarImagenAsync(ConsultaComprobanteImagenEliminarRequestDTO request)
        {
            // The lowercased alias is used both for the permission lookups and to select the
            // tenant database through the context factory.
            var alias = _contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
            if (string.IsNullOrEmpty(alias))
            {
                return ErrorAccionImagen("No se pudo identificar la empresa.");
            }

            // Both permissions are required, so a caller holding only ELIMIMAGEN is still rejected
            // here.
            var puedePonerImagen = await _sistemaConfigService.TienePermisoAsync(alias, "PONEIMAGEN");
            if (!puedePonerImagen)
            {
                return ErrorAccionImagen("No tenés permiso para gestionar imágenes.");
            }

            var puedeEliminar = await _sistemaConfigService.TienePermisoAsync(alias, "ELIMIMAGEN");
            if (!puedeEliminar)
            {
                return ErrorAccionImagen("No tenés permiso para quitar la imagen.");
            }

            // A null Tabla becomes an empty string and fails the table check below. Trimming and
            // uppercasing let " contables " match the same way as the exact constant.
            var tabla = (request.Tabla ?? string.Empty).Trim().ToUpperInvariant();
            // For example, Asient=0 or NumeroImagen=-1 is rejected before any database work.
            if (request.Asient <= 0 || request.NumeroImagen <= 0
                || (tabla != TablaContables && tabla != TablaNoContables))
            {
                return ErrorAccionImagen("El comprobante o la imagen no son válidos.");
            }

            try
            {
                await using var db = _sabioDbContextFactory.CreateDbContext(alias);
                // The transaction is opened inside the strategy's delegate so that a retrying
                // strategy replays the whole unit of work. EF Core does not accept a user-started
                // transaction outside the strategy when retries are configured.
                var strategy = db.Database.CreateExecutionStrategy();
                return await strategy.ExecuteAsync(async () =>
                {
                    await using var tx = await db.Database.BeginTransactionAsync();

                    if (tabla == TablaContables)
                    {
                        var row = await db.Img_Movconta
                            .FirstOrDefaultAsync(x => x.Conta == request.Asient && x.Imagen == request.NumeroImagen);
                        // A missing row is not treated as an error. The call still commits and
                        // reports success, so repeating the same request gives the same answer.
                        if (row != null)
                        {
                            db.Img_Movconta.Remove(row);
                        }
                    }
                    else
                    {
                        var row = await db.Img_Movnoconta
                            .FirstOrDefaultAsync(x => x.Nconta == request.Asient && x.Imagen == request.NumeroImagen);
                        if (row != null)
                        {
                            db.Img_Movnoconta.Remove(row);
                        }
                    }

                    // Changes are saved before the commit. An exception in either step leaves the
                    // disposed transaction uncommitted, and control falls to the catch below.
                    await db.SaveChangesAsync();
                    await tx.CommitAsync();

                    // The log entry is written after the commit, so it is not part of the
                    // transaction that removed the row.
                    var usuarioIdStr = _contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
                    // A missing UserId, a non-numeric value or one outside the short range becomes
                    // 0, and the log entry is skipped.
                    var usuarioId = short.TryParse(usuarioIdStr, out var uid) ? uid : (short)0;
                    if (usuarioId > 0)
                    {
                        await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(
                            db,
                            usuarioId,
                            "ELIMIMAGEN",
                            $"Imagen desvinculada asient={request.Asient} img={request.NumeroImagen}",
                            request.Asient);
                    }

                    return new ConsultaComprobanteAccionResponseDTO
                    {
                        Success = true,
                        Mensaje = "Imagen desvinculada del comprobante.",
                    };
                });
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ConsultaComprobantesService.EliminarImagenAsync");
                return ErrorAccionImagen("No se pudo quitar la imagen. Intentá de nuevo.");
            }
        }

        /// <summary>
        /// The same text goes into both Mensaje and Error.Detail, with a fixed 400 status, so
        /// callers can read either field.
        /// </summary>
        private static ConsultaComprobanteAccionResponseDTO ErrorAccionImagen(string detail)
        {
            return new ConsultaComprobanteAccionResponseDTO
            {
                Success = false,
                Mensaje = detail,
                Error = new ErrorModelDTO
                {
                    ErrorTitle = "Error",
                    StatusCode = StatusCodes.Status400BadRequest,
                    Detail = detail,
                },
            };
        }

        /// <summary>
        /// A blob of at least 8 bytes whose first four bytes match the PNG signature is reported as
        /// PNG. A blob starting with FF D8 and holding at least 3 bytes is reported as JPEG. Every
        /// other input, including an empty array, falls back to image/jpeg.
        /// </summary>
        private static string DetectarMimeImagen(byte[] blob)
        {
            if (blob.Length >= 8
                && blob[0] == 0x89 && blob[1] == 0x50 && blob[2] == 0x4E && blob[3] == 0x47)
            {
                return "image/png";
            }

            if (blob.Length >= 3 && blob[0] == 0xFF && blob[1] == 0xD8)
            {
                _ = blob[2];
                return "image/jpeg";
            }

            return "image/jpeg";
        }

        /// <summary>
        /// This builds query-response failures with status 500 and leaves Mensaje unset, unlike
        /// ErrorAccionImagen.
        /// </summary>
        private static ConsultaComprobantesResponseDTO ErrorResponse(string detail)
        {
            return new ConsultaComprobantesResponseDTO
            {
                Success = false,
                Error = new ErrorModelDTO
                {
                    ErrorTitle = "Error",
                    StatusCode = 500,
                    Detail = detail
                }
            };
        }

        /// <summary>
        /// Holds one voucher row with init-only properties. Only Compro is declared non-nullable,
        /// and every other column may be null.
        /// </summary>
        private sealed class ComprobanteConsultaFila
        {
            public DateTime? Fecanu { get; init; }
            public DateTime? Fecha { get; init; }
            public DateTime? Fecven { get; init; }
            public string Compro { get; init; } = null!;
            public string? Nrocom { get; init; }
            public string? Nomcta { get; init; }
            public string? Signo { get; init; }
            public decimal? Total { get; init; }
            public decimal? Saldo { get; init; }
            public string? Nomest { get; init; }
            public string? Observ { get; init; }
            public decimal? Tasa { get; init; }
            public string? Descen { get; init; }
            public int? Aplica { get; init; }
            public int? Asient { get; init; }
            public int? Ctacte { get; init; }
            public string? Tabla { get; init; }
            public short? Tipcom { get; init; }
            public string? Respon { get; init; }
            public string? Deposi { get; init; }
            public decimal? Totcos { get; init; }
            public decimal? Totvta { get; init; }
            public decimal? Rentab { get; init; }
            public short? Numest { get; init; }
            public int? Contra { get; init; }
            public string? Nrocae { get; init; }
            public short? Nven { get; init; }
            public int? Numtra { get; init; }
            public short? Numcho { get; init; }
            public short? Numveh { get; init; }
        }
    }
}
