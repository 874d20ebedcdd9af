/*
 * Reads customer accounts (Cuentas) for the company named by the Alias claim in the caller's JWT,
 * either the whole table or one row by Numint. Both methods follow the same path: they resolve the
 * alias, open a database context for that alias from the factory, run a read-only EF query
 * projected into CuentaDTO, and fill a response object. Errors are returned in the response with
 * Success set to false: a missing alias gives an unauthorized error, a missing row gives a 404,
 * and a caught exception gives a generic 500.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using QuataTia.DTOs.Cuentas;
using QuataTia.DTOs.Cuentas.ABM;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using SabioAPI.Interfaces;

namespace SabioAPI.Services
{
    public partial class CuentasService : ServiceErrorBase, ICuentasService
    {
        // ---------------------------------------------------------
        // LIST (CUENTAS completo)
        // ---------------------------------------------------------
        public async Task<ObtenerCuentasResponseDTO> ObtenerCuentasAsync()
        {
            var response = new ObtenerCuentasResponseDTO();

            // The alias picks which company's database the factory connects to. It is checked
            // before the try block, so a missing claim is reported as unauthorized and not as a
            // 500.
            var aliasActual = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(aliasActual))
            {
                MyLogger.logger.Error("ObtenerCuentasAsync: no se pudo obtener el alias del JWT.");
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa (claim Alias).");
                return response;
            }

            try
            {
                // The using declaration disposes this per-call context when the try block exits,
                // on both the success path and the exception path.
                using var context = _sabioDbContextFactory.CreateDbContext(aliasActual);

                // The query only reads, so change tracking is turned off. Ordering by Numint keeps
                // the list order stable between calls. The Select fetches only the mapped columns,
                // and the numeric codes Locali, Zona, Activi and Regiva become strings through
                // ToString.
                var cuentas = await context.Cuentas
                    .AsNoTracking()
                    .OrderBy(c => c.Numint)
                    .Select(c => new CuentaDTO
                    {
                        NUMINT = c.Numint,
                        NOMBRE = c.Nombre,
                        NOMBRE2 = c.Denomi,
                        AFIP_CUIT = c.Cuit,
                        NUMIDE = c.Numide,
                        CALLE = c.Domici,
                        NUMERO = c.Numero,
                        LOCALI = c.Locali.ToString(),
                        ZONA = c.Zona.ToString(),
                        ACTIVI = c.Activi.ToString(),
                        REGIVA = c.Regiva.ToString(),
                    })
                    .ToListAsync();

                // An empty table is not an error: it yields an empty list, and the log records a
                // count of 0.
                response.Cuentas = cuentas;
                MyLogger.logger.Information($"ObtenerCuentasAsync: se obtuvieron {response.Cuentas.Count} cuentas (EF).");
                return response;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en ObtenerCuentasAsync");
                response.Success = false;
                // The caught exception and status 500 are passed to the shared base-class helper,
                // which builds the error model.
                response.Error = CreateGenericError("Error al obtener las cuentas.", ex, 500);
                return response;
            }
        }

        // ---------------------------------------------------------
        // GET (1 por numint)
        // ---------------------------------------------------------
        public async Task<ObtenerCuentasResponseDTO> ObtenerCuentaAsync(int id)
        {
            var response = new ObtenerCuentasResponseDTO();

            var aliasActual = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(aliasActual))
            {
                MyLogger.logger.Error("ObtenerCuentaAsync: no se pudo obtener el alias del JWT.");
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa (claim Alias).");
                return response;
            }

            try
            {
                using var context = _sabioDbContextFactory.CreateDbContext(aliasActual);

                // The anonymous projection fetches six columns. FirstOrDefaultAsync returns null
                // when no row has this Numint, for example when id is 0 or negative and no such
                // account exists.
                var c = await context.Cuentas
                    .AsNoTracking()
                    .Where(x => x.Numint == id)
                    .Select(x => new
                    {
                        x.Numint,
                        x.Nombre,
                        x.Zona,
                        x.Locali,
                        x.Activi,
                        x.Regiva
                    })
                    .FirstOrDefaultAsync();

                // The 404 error model is built inline here, while the other errors use helpers.
                if (c == null)
                {
                    response.Success = false;
                    response.Error = new ErrorModelDTO
                    {
                        ErrorTitle = "No se pudo validar la cuenta.",
                        StatusCode = 404,
                        Detail = "No se pudo validar la cuenta."
                    };
                    MyLogger.logger.Error("No se pudo validar la cuenta en CuentasService (EF).");
                    return response;
                }

                // The single account goes into the same Cuentas list that the listing uses, as a
                // one-element list. Only the six fetched fields are set, so NOMBRE2, AFIP_CUIT,
                // NUMIDE, CALLE and NUMERO keep their DTO defaults.
                response.Cuentas.Add(new CuentaDTO
                {
                    NUMINT = c.Numint,
                    NOMBRE = c.Nombre,
                    ZONA = c.Zona.ToString(),
                    LOCALI = c.Locali.ToString(),
                    ACTIVI = c.Activi.ToString(),
                    REGIVA = c.Regiva.ToString(),
                });

                return response;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en ObtenerCuentaAsync");
                response.Success = false;
                // Like the listing, this error path passes the exception and status 500 to the
                // shared generic-error helper.
                response.Error = CreateGenericError("Error al obtener la cuenta.", ex, 500);
                return response;
            }
        }
    }
}
