/*
 * Looks up an exchange rate for a currency at a date, and loads the images attached to a
 * non-accounting voucher, plus the helpers those paths and their callers use. The rate lookup
 * picks the database from the lowercased Alias claim of the current user, reads the latest quote,
 * falls back to an inverted reverse quote, and returns 1 flagged as unquoted when nothing fits.
 * The image loader writes each stored blob to a temp file and also returns it as base64 with a
 * sniffed MIME type. Other helpers decode data-URL base64, build safe file names, truncate text
 * and convert amounts to currency 1.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs;
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.ComprobantesNoCon;
using SabioDbContext;
using System.Data;
using System.IO;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Comunes.Models.Stock;
using SabioAPI.Services.Comprobantes;

namespace SabioAPI.Services.Domain
{
    public partial class ComprobantesNoContablesService : ServiceErrorBase, IComprobantesNoContablesService
    {

        private sealed record NumeracionNoCon(string Nrocom, short Talonario, string Error);

        /// <summary>BD del JWT (Alias en minúsculas). Devuelve la tasa de la moneda a la fecha indicada.</summary>
        public async System.Threading.Tasks.Task<NoConTasaMonedaDTO> ObtenerTasaMonedaNoConAsync(short moneda, DateTime fecha)
        {
            // Currency 1 is the local one and needs no lookup. Zero or negative input is
            // normalised, so moneda 0 returns Moneda 1 with Tasa 1.
            if (moneda <= (short)1)
                return new NoConTasaMonedaDTO { Moneda = moneda <= 0 ? (short)1 : moneda, Tasa = 1m };

            try
            {
                HttpContext? ctx = _contextAccessor.HttpContext;
                // Without an Alias claim no database can be chosen, so the answer is rate 1 with
                // SinCotizacion set.
                string? alias = ctx?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant();
                if (string.IsNullOrEmpty(alias))
                    return new NoConTasaMonedaDTO { Moneda = moneda, Tasa = 1m, SinCotizacion = true };

                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                // Takes the newest direct quote dated on or before fecha, where Respec is 1 and
                // Moneda is the requested currency.
                decimal? tasa = await db.Cotizaciones.AsNoTracking()
                    .Where(c => c.Respec == 1 && c.Moneda == moneda && c.Fecha <= fecha)
                    .OrderByDescending(c => c.Fecha)
                    .Select(c => c.Tasa)
                    .FirstOrDefaultAsync(CancellationToken.None);
                // A missing or non-positive direct quote falls back to the reverse pair (Moneda 1
                // against the requested currency). For example, a reverse tasa of 0.5 gives 2.
                if (tasa is null or <= 0)
                {
                    decimal? tasaInv = await db.Cotizaciones.AsNoTracking()
                        .Where(c => c.Moneda == 1 && c.Respec == moneda && c.Fecha <= fecha)
                        .OrderByDescending(c => c.Fecha)
                        .Select(c => c.Tasa)
                        .FirstOrDefaultAsync(CancellationToken.None);
                    if (tasaInv is > 0)
                        tasa = 1m / tasaInv.Value;
                }
                // Only a positive rate is returned as found. Otherwise the rate is 1 and
                // SinCotizacion is true.
                return new NoConTasaMonedaDTO
                {
                    Moneda = moneda,
                    Tasa = tasa is > 0 ? tasa.Value : 1m,
                    SinCotizacion = !(tasa is > 0)
                };
            }
            catch (Exception ex)
            {
                // Any failure is logged and degrades to rate 1 flagged as unquoted instead of
                // throwing.
                MyLogger.logger.Error(ex, "Error en ObtenerTasaMonedaNoConAsync");
                return new NoConTasaMonedaDTO { Moneda = moneda, Tasa = 1m, SinCotizacion = true };
            }
        }

        /// <summary>Carga pares Blob/Binter ordenados por Binter (imagen principal primero).</summary>
        private static async Task<List<ImagenAdjuntaDTO>> CargarImagenesNoConAsync(
            SabioDbContext.SabioDbContext db,
            int nconta)
        {
            var result = new List<ImagenAdjuntaDTO>();
            // Uses the context's own connection, and the await using below disposes it when the
            // block ends.
            var conn = db.Database.GetDbConnection();
            await DbHelper.OpenAsync(conn);
            await using (conn)
            await using (var cmd = conn.CreateCommand())
            {
                // Ordering by BINTER puts the main image first in the result list.
                cmd.CommandText = @"
SELECT B.PKBLOB AS PKBLOB, B.BINTER AS BINTER, B.TIPO AS TIPO, B.ARCHIVO AS ARCHIVO, B.BINARIO AS BINARIO
FROM MOVNOCONTABLES M
INNER JOIN MOVNOCONTABLESBLOB B ON B.FKBLOB = M.MOVNOCONTABLES
WHERE M.NCONTA = @nconta
ORDER BY B.BINTER";
                DbHelper.AddParameter(cmd, "@nconta", nconta);

                await using var reader = await DbHelper.ExecuteReaderAsync(cmd);
                while (await reader.ReadAsync())
                {
                    var pkImagen = DbHelper.GetInt32(reader, "PKBLOB");
                    var binter = DbHelper.GetInt32(reader, "BINTER");
                    var archivoRaw = DbHelper.GetString(reader, "ARCHIVO");
                    byte[] blob = DbHelper.GetBlobData(reader, "BINARIO");
                    // A file with the same temp name is overwritten, so repeated loads of one
                    // voucher reuse the same paths.
                    var tempFileName = ConstruirNombreImagenMovnocon(nconta, pkImagen, archivoRaw);
                    var tempPath = Path.Combine(Path.GetTempPath(), tempFileName);
                    await System.IO.File.WriteAllBytesAsync(tempPath, blob, CancellationToken.None);

                    result.Add(new ImagenAdjuntaDTO
                    {
                        PkImagen = pkImagen,
                        Orden = binter,
                        NombreArchivo = tempFileName,
                        RutaTemporal = tempPath,
                        Base64 = Convert.ToBase64String(blob),
                        MimeType = DetectarMimeImagenNoCon(blob)
                    });
                }
            }

            return result;
        }

        private static byte[] DecodificarBase64Adjunto(string base64)
        {
            if (string.IsNullOrWhiteSpace(base64))
                throw new InvalidOperationException("Base64 vacío.");
            var t = base64.Trim();
            // Strips a data-URL prefix, so "data:image/png;base64,QUJD" becomes "QUJD". The 7 is
            // the length of "base64,". Invalid base64 then throws FormatException.
            var idx = t.IndexOf("base64,", StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
                t = t[(idx + 7)..].Trim();
            return Convert.FromBase64String(t);
        }

        private static string ConstruirNombreImagenMovnocon(int nconta, int pkImagen, string nombreArchivo)
        {
            // GetFileName drops any directory part, and every invalid file-name character becomes
            // '_'. An empty result falls back to img{pkImagen}.jpg.
            var safe = Path.GetFileName(nombreArchivo.Trim());
            foreach (var c in Path.GetInvalidFileNameChars())
                safe = safe.Replace(c, '_');
            if (string.IsNullOrEmpty(safe))
                safe = $"img{pkImagen}.jpg";

            // nconta 15, pkImagen 3 and "foto.png" give "15_3_foto.png". Names over 60 characters
            // are cut, which can remove the extension.
            var name = $"{nconta}_{pkImagen}_{safe}";
            return TruncarFirebirdNoCon(name, 60);
        }

        private static string DetectarMimeImagenNoCon(byte[] blob)
        {
            // Checks the PNG signature's first four bytes, then the JPEG start marker. Anything
            // else is reported as JPEG.
            if (blob.Length >= 8 && blob[0] == 0x89 && blob[1] == 0x50 && blob[2] == 0x4E && blob[3] == 0x47)
                return "image/png";
            if (blob.Length >= 3 && blob[0] == 0xFF && blob[1] == 0xD8 && blob[2] == 0xFF)
                return "image/jpeg";
            return "image/jpeg";
        }

        private static string TruncarFirebirdNoCon(string texto, int maxLen)
        {
            // Null comes back as an empty string, and empty text is returned unchanged.
            if (string.IsNullOrEmpty(texto))
                return texto ?? string.Empty;
            return texto.Length <= maxLen ? texto : texto[..maxLen];
        }

        /// <summary>Convierte importes de la moneda del comprobante a Moneda 1.</summary>
        /// <summary>Moneda y tasa del comprobante que se graba.</summary>
        private struct CobValues { public short moneda; public decimal tasa; }

        /// <summary>
        /// Amounts already in currency 1 pass through unrounded. Others are multiplied by tasa and
        /// rounded away from zero, so 10 at 0.1225 with dec 2 gives 1.225, then 1.23.
        /// </summary>
        private static decimal ConvertirAMonedaLocal(decimal v, int dec, ref CobValues a) => a.moneda == 1 ? v : Math.Round(v * a.tasa, dec, MidpointRounding.AwayFromZero);
    }
}
