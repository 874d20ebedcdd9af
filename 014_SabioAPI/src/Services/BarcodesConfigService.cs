/*
 * Returns every barcode configuration row of the caller's tenant database, chosen by the
 * lowercased "Alias" claim, wrapped in a response DTO. Results and errors travel in the same
 * object. Found rows are copied into ConfigCodigosBarra and Success is set. A missing alias, an
 * empty table or any exception each set an ErrorModelDTO with its own StatusCode instead of
 * throwing.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;
using QuataTia.DTOs.ConfigCodigosBarra;
using System.Data.Common;
using Comunes;
using Comunes.Models;
using Microsoft.EntityFrameworkCore;
using SabioDbContext;
using Serilog;
using QuataTia.DTOs.DTOModels;
using SabioAPI.Interfaces;

namespace SabioAPI.Services
{
    public class BarcodesConfigService : IBarcodesConfigService
    {
        private readonly ISabioDbContextFactory _sabioDbContextFactory;
        private readonly IHttpContextAccessor _contextAccessor;

        public BarcodesConfigService(ISabioDbContextFactory sabioDbContextFactory, IHttpContextAccessor httpContextAccessor)
        {
            _sabioDbContextFactory = sabioDbContextFactory;
            _contextAccessor = httpContextAccessor;
           
        }

        /// <summary>
        /// <returns>Retorna las configuraciones de codigos de barra que los proveedores de la base de datos tienen en las etiquetas</returns>
        /// </summary>
        public async Task<ObtenerConfigCodigosBarraResponseDTO> ObtenerConfigDeCodBarAsync()
        {
            // Created before the try, so every path, including the catch, fills and returns this
            // same instance.
            var response = new ObtenerConfigCodigosBarraResponseDTO();

            try
            {
                var alias = _contextAccessor.HttpContext?.User.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

                // A missing alias is reported as 401 and returns before any database context is
                // created.
                if (string.IsNullOrEmpty(alias))
                {
                    response.Error = new ErrorModelDTO
                    {
                        ErrorTitle = "Unauthorized",
                        StatusCode = 401,
                        Detail = "No se pudo obtener el entorno del usuario. Asegúrese de que el usuario esté autenticado."
                    };
                    return response;
                }

                using var db = _sabioDbContextFactory.CreateDbContext(alias); 

                // No filter or ordering is applied, so the whole table comes back in no specified
                // order, with each column copied one-to-one into the DTO.
                var ConfigCodigosBarra = await db.Configs_Codigosbarra
                    .AsNoTracking()
                    .Select(c => new ConfigCodigosBarraDTO()
                    {
                        NUMERO = c.Numero,
                        NOMBRE = c.Nombre,
                        DESCRI = c.Descri,
                        LARTOT = c.Lartot,
                        PESABLE = c.Pesable,
                        REPITE = c.Repite,
                        UBICOD = c.Ubicod,
                        LARCOD = c.Larcod,
                        UBIPES = c.Ubipes,
                        LARPES = c.Larpes,
                        EMPCON = c.Empcon,
                        DECIMALS = c.Decimals,
                        EMPRESA = c.Empresa,
                        ESPACK = c.Espack

                    })
                    .ToListAsync();

                // Only a non-empty result counts as success; an empty table falls through to the
                // 404 branch below.
                if (ConfigCodigosBarra != null && ConfigCodigosBarra.Count > 0)
                {
                    response.ConfigCodigosBarra.AddRange(ConfigCodigosBarra);
                    response.Success = true;
                    return response;
                }

                response.Success = false;
                response.Error = new ErrorModelDTO
                {
                    ErrorTitle = "Not Found",
                    StatusCode = 404,
                    Detail = "No se han encontrado registros en la tabla de configuraciones de codigos de barra"
                };
                // An empty table is logged as a warning, not an error, and callers see StatusCode
                // 404.
                MyLogger.logger.Warning("No se han encontrado registros en la tabla de configuraciones de codigos de barra");

                return response;

            }
            catch (Exception ex)
            {
                // Any exception, including one raised while creating the tenant context or running
                // the query, ends here. StatusCode 0 sets it apart from the 401 and 404 cases, and
                // the exception details go only to the log.
                MyLogger.logger.Error(ex, "Error al obtener las configuraciones de codigos de barra de la empresa");
                response.Success = false;
                response.Error = new ErrorModelDTO
                {
                    ErrorTitle = "Error",
                    StatusCode = 0,
                    Detail = "Se produjo una excepcion al intentar consumir el service de codigos de barra."
                };
                return response;
            }
        }
    }
}
