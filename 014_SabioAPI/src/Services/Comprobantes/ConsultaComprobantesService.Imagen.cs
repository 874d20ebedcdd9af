/*
 * Filters and maps rows from the comprobante query, and reads and writes the images attached to a
 * comprobante. The query helpers drop excluded branches, turn each ComprobanteConsultaFila into an
 * item DTO, flag liquidation codes from a cached list, and compute per-item and weighted discount
 * percentages. ObtenerImagenAsync and GuardarImagenAsync both read the tenant alias from the
 * current user's "Alias" claim and open a DbContext for that alias. Image bytes live in Imagenes
 * and are linked to an asient through Img_Movconta or Img_Movnoconta, depending on whether the
 * table is TablaContables or TablaNoContables.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using SabioDbContext;
using System.Linq.Expressions;
using System.Security.Claims;

namespace SabioAPI.Services.Comprobantes
{
    public partial class ConsultaComprobantesService : IConsultaComprobantesService
    {
        /// <summary>
        /// Keeps rows whose Numsuc is not in a comma-separated list of shorts, and always keeps
        /// rows with a null Numsuc. Entries that fail to parse are dropped silently, so " 3, x,5"
        /// excludes branches 3 and 5. The query is passed by ref, so the caller's variable is
        /// replaced.
        /// </summary>
        private static void AplicarExcluSucu(ref IQueryable<V_Comprobantes_BaseModel> query, string? excluSucu)
        {
            // A null or blank list leaves the query unchanged.
            if (string.IsNullOrWhiteSpace(excluSucu)) return;
            var sucursales = excluSucu.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(s => short.TryParse(s, out var n) ? (short?)n : null)
                .Where(n => n.HasValue).Select(n => n!.Value).ToList();
            // If no entry parsed, no filter is applied at all; the query is not emptied.
            if (sucursales.Count > 0)
                query = query.Where(v => v.Numsuc == null || !sucursales.Contains(v.Numsuc!.Value));
        }

        /// <summary>
        /// Nulls become defaults (0, empty string, DateTime.MinValue). Monto and Saldo are absolute
        /// values, while the ConSigno fields negate non-debit rows. Example: Total -200 with Signo
        /// "-" gives Monto 200 and TotalConSigno 200; Total 200 with Signo "-" gives Monto 200 and
        /// TotalConSigno -200.
        /// </summary>
        private static ConsultaComprobantesItemDTO MapToItemDto(ComprobanteConsultaFila f)
        {
            var tabla = f.Tabla ?? string.Empty;
            var total = f.Total ?? 0m;
            var saldo = f.Saldo ?? 0m;
            // Only "+" counts as a debit; a null or any other sign is treated as credit.
            var esDebito = string.Equals(f.Signo, "+", StringComparison.OrdinalIgnoreCase);
            // Asient feeds both Asient and IdImpresion, so both are 0 when it is null.
            var idImpresion = f.Asient ?? 0;

            return new ConsultaComprobantesItemDTO
            {
                Anulado = f.Fecanu != null,
                Fecha = f.Fecha ?? DateTime.MinValue,
                Fecven = f.Fecven,
                Compro = f.Compro ?? string.Empty,
                Nrocom = f.Nrocom ?? string.Empty,
                Nombre = f.Nomcta ?? string.Empty,
                Signo = f.Signo ?? string.Empty,
                Monto = Math.Abs(total),
                Saldo = Math.Abs(saldo),
                TotalConSigno = esDebito ? total : -total,
                SaldoConSigno = esDebito ? saldo : -saldo,
                Estado = f.Nomest,
                Observ = f.Observ,
                Tasa = f.Tasa,
                CentroCosto = f.Descen,
                Aplica = f.Aplica,
                Asient = idImpresion,
                Ctacte = f.Ctacte ?? 0,
                Tabla = tabla,
                EsContable = tabla.Equals(TablaContables, StringComparison.OrdinalIgnoreCase),
                Tipcom = f.Tipcom ?? 0,
                Respon = f.Respon ?? string.Empty,
                Deposi = f.Deposi ?? string.Empty,
                IdImpresion = idImpresion,
                Totcos = f.Totcos,
                Totvta = f.Totvta,
                Rentab = f.Rentab,
                Numest = f.Numest,
                Contra = f.Contra,
                Result = (f.Totvta ?? 0) - (f.Totcos ?? 0),
                Nrocae = f.Nrocae,
                Vended = f.Nven,
                Transp = f.Numtra,
                Chofer = f.Numcho,
                Vehicu = f.Numveh
            };
        }

        /// <summary>
        /// Sets EsLiquidacion on accounting items with Tipcom 2 by checking the trimmed Compro
        /// against codes loaded by CargarCodigosLiquidacionAsync. Items outside that filter keep
        /// whatever value they already had.
        /// </summary>
        private async Task CompletarEsLiquidacionAsync(
            SabioDbContext.SabioDbContext db,
            string alias,
            List<ConsultaComprobantesItemDTO> items)
        {
            // The code list is loaded only if some accounting type-2 item has a positive Asient.
            // Once loaded, the loop below covers every accounting type-2 item, whatever its
            // Asient.
            var hayClaveRm = items.Any(i => i.EsContable && i.Tipcom == 2 && i.Asient > 0);
            if (!hayClaveRm) return;

            // The alias is part of the key so tenants never share a cached code list; entries live
            // 10 minutes.
            var cacheKey = $"consulta_com_liq_{alias}";
            var codigos = await _cacheService.GetOrCreateAsync(
                cacheKey,
                () => CargarCodigosLiquidacionAsync(db),
                TimeSpan.FromMinutes(10));

            foreach (var item in items.Where(i => i.EsContable && i.Tipcom == 2))
            {
                // A blank Compro never matches.
                var comp = item.Compro.Trim();
                item.EsLiquidacion = comp.Length > 0 && codigos.Contains(comp);
            }
        }

        /// <summary>
        /// The base is neto1 + neto2 + nograb + descue, so the percentage is taken over the amount
        /// before discount. Example: neto1 900 and descue 100 give a base of 1000 and PorDesc
        /// 10.00. A zero base yields 0 instead of dividing by zero.
        /// </summary>
        private static void AplicarPorDesc(ConsultaComprobantesItemDTO item, decimal? neto1, decimal? neto2, decimal? nograb, decimal? descue)
        {
            var d = descue ?? 0m;
            var baseDto = (neto1 ?? 0m) + (neto2 ?? 0m) + (nograb ?? 0m) + d;
            item.Descues = d;
            item.BaseDto = baseDto;
            item.PorDesc = baseDto == 0 ? 0m : Math.Round(d * 100m / baseDto, 2);
        }

        /// <summary>
        /// Divides total discount by total base instead of averaging PorDesc, so larger items weigh
        /// more. Example: 10 over a base of 100 plus 0 over 900 gives 10/1000 = 1.00%, not 5%.
        /// Depends on AplicarPorDesc having filled Descues and BaseDto.
        /// </summary>
        private static decimal CalcularPorDescPonderado(List<ConsultaComprobantesItemDTO> items)
        {
            decimal descues = 0, baseDto = 0;
            foreach (var i in items)
            {
                // Cancelled items count toward neither the discount nor the base.
                if (i.Anulado) continue;
                descues += i.Descues;
                baseDto += i.BaseDto;
            }
            return baseDto == 0 ? 0m : Math.Round(descues * 100m / baseDto, 2);
        }

        /// <summary>
        /// Returns every image linked to the asient in the given table, ordered by image number, as
        /// base64 with a detected MIME type. A missing alias, a non-positive asient, an unknown
        /// table or any exception returns the response as built so far instead of throwing.
        /// </summary>
        public async Task<ConsultaComprobanteImagenResponseDTO> ObtenerImagenAsync(int asient, string tabla)
        {
            var response = new ConsultaComprobanteImagenResponseDTO();
            var httpContext = _contextAccessor.HttpContext;
            var alias = httpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

            if (string.IsNullOrEmpty(alias))
                return response;

            // Normalizing makes " contables "-style input match the upper-case table constants.
            tabla = tabla?.Trim().ToUpperInvariant() ?? string.Empty;
            if (asient <= 0 || (tabla != TablaContables && tabla != TablaNoContables))
                return response;

            try
            {
                await using var db = _sabioDbContextFactory.CreateDbContext(alias);

                // Accounting links are matched on Conta, non-accounting links on Nconta.
                var numerosImagen = tabla == TablaContables
                    ? await db.Img_Movconta.AsNoTracking()
                        .Where(x => x.Conta == asient)
                        .OrderBy(x => x.Imagen)
                        .Select(x => x.Imagen)
                        .ToListAsync()
                    : await db.Img_Movnoconta.AsNoTracking()
                        .Where(x => x.Nconta == asient)
                        .OrderBy(x => x.Imagen)
                        .Select(x => x.Imagen)
                        .ToListAsync();

                var imagenes = new List<ConsultaComprobanteImagenItemDTO>();
                // Each image number costs one query. Non-positive numbers and missing or empty
                // image data are skipped, so Imagenes can be shorter than numerosImagen.
                foreach (var numeroImagen in numerosImagen)
                {
                    if (numeroImagen <= 0) continue;

                    var bytes = await db.Imagenes.AsNoTracking()
                        .Where(i => i.Numero == numeroImagen)
                        .Select(i => i.Imagen)
                        .FirstOrDefaultAsync();

                    if (bytes == null || bytes.Length == 0) continue;

                    imagenes.Add(new ConsultaComprobanteImagenItemDTO
                    {
                        NumeroImagen = numeroImagen,
                        ImagenBase64 = Convert.ToBase64String(bytes),
                        MimeType = DetectarMimeImagen(bytes)
                    });
                }

                response.Imagenes = imagenes;
                // The lowest-numbered image is copied into the single-image fields for callers
                // that read only one image.
                if (imagenes.Count > 0)
                {
                    var primera = imagenes[0];
                    response.TieneImagen = true;
                    response.NumeroImagen = primera.NumeroImagen;
                    response.ImagenBase64 = primera.ImagenBase64;
                    response.MimeType = primera.MimeType;
                }

                // Permission is checked after loading, so an exception before this point leaves
                // PuedeGestionar at its default.
                response.PuedeGestionar = await _sistemaConfigService.TienePermisoAsync(alias, "PONEIMAGEN");
                return response;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ConsultaComprobantesService.ObtenerImagenAsync");
                return response;
            }
        }

        /// <summary>
        /// Adds an image when NumeroImagen is null or not positive, and otherwise replaces the
        /// bytes of that image. It needs PONEIMAGEN plus ALTAIMAGEN or MODIIMAGEN. All checks up to
        /// the base64 check return error DTOs before a DbContext is created.
        /// </summary>
        public async Task<ConsultaComprobanteAccionResponseDTO> GuardarImagenAsync(ConsultaComprobanteImagenGuardarRequestDTO request)
        {
            var httpContext = _contextAccessor.HttpContext;
            var alias = httpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
            if (string.IsNullOrEmpty(alias))
                return ErrorAccionImagen("No se pudo identificar la empresa.");

            var tienePermiso = await _sistemaConfigService.TienePermisoAsync(alias, "PONEIMAGEN");
            if (!tienePermiso)
                return ErrorAccionImagen("No tenés permiso para gestionar imágenes.");

            var esEdicion = request.NumeroImagen.HasValue && request.NumeroImagen.Value > 0;
            var codigoUso = esEdicion ? "MODIIMAGEN" : "ALTAIMAGEN";
            var tienePermisoImagen = await _sistemaConfigService.TienePermisoAsync(alias, codigoUso);
            if (!tienePermisoImagen)
                return ErrorAccionImagen(esEdicion
                    ? "No tenés permiso para modificar la imagen."
                    : "No tenés permiso para agregar una imagen.");

            var tabla = (request.Tabla ?? string.Empty).Trim().ToUpperInvariant();
            if (request.Asient <= 0 || (tabla != TablaContables && tabla != TablaNoContables))
                return ErrorAccionImagen("El comprobante o la tabla no son válidos.");

            if (string.IsNullOrWhiteSpace(request.ImagenBase64))
                return ErrorAccionImagen("La imagen está vacía.");

            try
            {
                // Invalid base64 throws FormatException, which the outer catch turns into the
                // generic error.
                var bytes = Convert.FromBase64String(request.ImagenBase64);
                if (bytes.Length == 0)
                    return ErrorAccionImagen("La imagen está vacía.");

                await using var db = _sabioDbContextFactory.CreateDbContext(alias);
                // EF Core requires a user-started transaction to run inside the execution
                // strategy's delegate, so the whole unit can be retried as one.
                var strategy = db.Database.CreateExecutionStrategy();
                return await strategy.ExecuteAsync(async () =>
                {
                    var tx = await db.Database.BeginTransactionAsync();
                    try
                    {
                        ImagenesModel imagen;
                        if (request.NumeroImagen.HasValue && request.NumeroImagen.Value > 0)
                        {
                            var existente = await db.Imagenes.FirstOrDefaultAsync(i => i.Numero == request.NumeroImagen.Value);
                            // Returning here skips the commit, so disposing the transaction in
                            // finally rolls it back.
                            if (existente == null)
                                return ErrorAccionImagen("Imagen no encontrada.");
                            existente.Imagen = bytes;
                            if (!string.IsNullOrWhiteSpace(request.Nombre))
                            {
                                var nombreEdit = request.Nombre.Trim();
                                // The name is cut to 60 characters; a blank name leaves the stored
                                // name unchanged.
                                existente.Nombre = nombreEdit.Length > 60 ? nombreEdit[..60] : nombreEdit;
                            }
                            imagen = existente;
                        }
                        else
                        {
                            // A new number comes from _pkSequenceService. Without a name, the file
                            // is named asient_number.jpg, for example asient 1500 with number 42
                            // gives "1500_42.jpg".
                            var numeroImagen = await _pkSequenceService.GetNextAsync<ImagenesModel>(db);
                            var nombreArchivo = string.IsNullOrWhiteSpace(request.Nombre)
                                ? $"{request.Asient}_{numeroImagen}.jpg"
                                : request.Nombre.Trim();
                            if (nombreArchivo.Length > 60)
                                nombreArchivo = nombreArchivo[..60];

                            imagen = new ImagenesModel
                            {
                                Numero = numeroImagen,
                                Tipo = 3,
                                Nombre = nombreArchivo,
                                Patori = string.Empty,
                                Imagen = bytes,
                                Wooid = 0,
                                Orden = 0
                            };
                            db.Imagenes.Add(imagen);
                            // The image row is saved first inside the transaction, and the link
                            // row goes in with the next save. Both commit together or not at all.
                            await db.SaveChangesAsync();

                            if (tabla == TablaContables)
                                db.Img_Movconta.Add(new Img_MovcontaModel { Conta = request.Asient, Imagen = imagen.Numero });
                            else
                                db.Img_Movnoconta.Add(new Img_MovnocontaModel { Nconta = request.Asient, Imagen = imagen.Numero });
                        }

                        await db.SaveChangesAsync();
                        await tx.CommitAsync();

                        // The audit entry is written after commit and only when the UserId claim
                        // parses to a positive short.
                        var userIdClaim = _contextAccessor.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "UserId")?.Value;
                        var userId = short.TryParse(userIdClaim, out var uid) ? uid : (short)0;
                        if (userId > 0)
                        {
                            await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(
                                db,
                                userId,
                                esEdicion ? "MODIIMAGEN" : "ALTAIMAGEN",
                                $"Imagen {(esEdicion ? "modificada" : "agregada")} asient={request.Asient} tabla={tabla}",
                                pknume: request.Asient);
                        }

                        // Cantidad carries the new or edited image number.
                        return new ConsultaComprobanteAccionResponseDTO
                        {
                            Success = true,
                            Mensaje = "Imagen guardada correctamente.",
                            Cantidad = imagen.Numero
                        };
                    }
                    finally
                    {
                        // Disposal runs on every path; a transaction not yet committed is rolled
                        // back here.
                        await tx.DisposeAsync();
                    }
                });
            }
            catch (Exception ex)
            {
                // Exceptions are logged and reported to the caller with a generic message.
                MyLogger.logger.Error(ex, "ConsultaComprobantesService.GuardarImagenAsync");
                return ErrorAccionImagen("No se pudo guardar la imagen. Intentá de nuevo.");
            }
        }
    }
}
