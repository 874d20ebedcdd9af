/*
 * Fills a receipt configuration DTO with the server date and, when the request carries a UserId
 * claim, the user's deposit and business unit from the database chosen by alias. The TipoUsuario
 * and UserId claims go to ObtenerNumeroUsuarioAsync, and the number it returns selects the
 * Usuarios row; any exception is logged as a warning and leaves those fields untouched.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Configuration;
using SabioDbContext;
using System.Security.Claims;

namespace SabioAPI.Services
{
    public partial class SistemaConfigService : ISistemaConfigService
    {
        public async Task EnriquecerConfigComprobanteAsync(ComprobanteConfigDTO dto, string alias)
        {
            // Set before the try block so the date is filled even when the user lookup fails.
            dto.FechaServidor = DateTime.Today;
            try
            {
                // Se resuelve el usuario autenticado a partir de los claims del token.
                HttpContext ctx = _contextAccessor.HttpContext;
                string tipoUsuario = ctx?.User?.Claims?.FirstOrDefault(c => c.Type == "TipoUsuario")?.Value;
                string usuarioCuenta = ctx?.User?.Claims?.FirstOrDefault(c => c.Type == "UserId")?.Value;

                if (!string.IsNullOrEmpty(usuarioCuenta))
                {
                    await using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

                    short numero = await ObtenerNumeroUsuarioAsync(db, tipoUsuario, usuarioCuenta);

                    // A result of zero or below skips the query, leaving the user fields as they
                    // were.
                    if (numero > 0)
                    {
                        // Depósito y Unidad de Negocio del usuario autenticado.
                        var usuarioDepositoUnidad = await (
                            from u in db.Usuarios.AsNoTracking()
                            where u.Numero == numero
                            select new { u.Deposi, u.Unineg }
                        ).FirstOrDefaultAsync();

                        if (usuarioDepositoUnidad != null)
                        {
                            dto.DepositoUsuario = usuarioDepositoUnidad.Deposi;
                            // A null business unit is stored as 0, while Deposi is copied
                            // unchanged.
                            dto.UnidadNegocioUsuario = usuarioDepositoUnidad.Unineg ?? 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed, so the caller still gets the DTO with only the date
                // set.
                MyLogger.logger.Warning(ex, "No se pudo leer el depósito y la unidad de negocio del usuario (alias {Alias}).", alias);
            }
        }
    }
}
