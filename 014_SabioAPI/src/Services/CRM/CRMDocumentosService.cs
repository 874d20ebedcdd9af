/*
 * Reads CRM documents for one account through a database context chosen by the authenticated
 * user's alias. Each public method first takes that alias from the current HTTP request; when the
 * alias is missing or empty, it logs a warning and returns an empty list or null without querying.
 * Every context the factory creates is disposed when its method returns. The listing and detail
 * queries both hide the document named "Accesos remotos.json" and any name starting with
 * "planner:". The remote-access method reads only that JSON document and passes its bytes to a
 * parser.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Extensions;
using QuataTia.DTOs.CRM;
using System.Text;

namespace SabioAPI.Services.CRM
{
    public class CRMDocumentosService : SabioAPI.Interfaces.CRM.ICRMDocumentosService
    {
        private readonly ISabioDbContextFactory _dbContextFactory;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public CRMDocumentosService(
            ISabioDbContextFactory dbContextFactory,
            IHttpContextAccessor httpContextAccessor)
        {
            _dbContextFactory    = dbContextFactory;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// Returns summaries only: the content is not copied into the DTO, and Bytes is the length
        /// of Data, or 0 when Data is null. Exceptions are not caught or logged here.
        /// </summary>
        public async Task<List<CrmDocumentoResumenDTO>> ListarPorCuentaAsync(int cuenta)
        {
            string? aliasUsuario = _httpContextAccessor.HttpContext?.User.GetAlias();
            if (string.IsNullOrEmpty(aliasUsuario))
            {
                Comunes.MyLogger.logger.Warning(
                    "No se pudo obtener el alias del usuario autenticado");
                return new List<CrmDocumentoResumenDTO>();
            }

            using SabioDbContext.SabioDbContext context = _dbContextFactory.CreateDbContext(aliasUsuario);
            // A row whose Nombre is null still passes the filter, because the explicit null test
            // comes before StartsWith.
            return await context.Crm_Documentos
                .AsNoTracking()
                .Where(d => d.Cuenta == cuenta
                         && d.Nombre != "Accesos remotos.json"
                         && (d.Nombre == null || !d.Nombre.StartsWith("planner:")))
                .Select(d => new CrmDocumentoResumenDTO
                {
                    Numero        = d.Numero,
                    Cuenta        = d.Cuenta,
                    Nombre        = d.Nombre,
                    Tipomedia     = d.Tipomedia,
                    Interno       = d.Interno,
                    Fechahora     = d.Fechahora,
                    Bytes         = d.Data != null ? d.Data.Length : 0
                })
                .ToListAsync();
        }

        /// <summary>
        /// Returns null both when there is no alias and when no visible document matches Numero and
        /// Cuenta together, so callers cannot tell these cases apart.
        /// </summary>
        public async Task<CrmDocumentoDetalleDTO?> ObtenerDetalleAsync(int numero, int cuenta)
        {
            try
            {
                string? aliasUsuario = _httpContextAccessor.HttpContext?.User.GetAlias();
                if (string.IsNullOrEmpty(aliasUsuario))
                {
                    Comunes.MyLogger.logger.Warning(
                        "No se pudo obtener el alias del usuario autenticado");
                    return null;
                }

                using SabioDbContext.SabioDbContext context = _dbContextFactory.CreateDbContext(aliasUsuario);
                // The subquery takes the first Crm_Tipomedia row whose Numero equals the
                // document's Tipomedia. The cast to string? makes TipoNombre null when no such row
                // exists.
                var row = await context.Crm_Documentos
                    .Where(d => d.Numero == numero && d.Cuenta == cuenta
                             && d.Nombre != "Accesos remotos.json"
                             && (d.Nombre == null || !d.Nombre.StartsWith("planner:")))
                    .Select(d => new
                    {
                        d,
                        TipoNombre = (context.Crm_Tipomedia
                            .Where(t => t.Numero == d.Tipomedia)
                            .Select(t => (string?)t.Nombre)
                            .FirstOrDefault())
                    })
                    .FirstOrDefaultAsync();

                if (row == null)
                    return null;

                // A null Data becomes an empty array, so Bytes is 0 and Texto is empty instead of
                // failing.
                byte[] data = row.d.Data ?? Array.Empty<byte>();
                return new CrmDocumentoDetalleDTO
                {
                    Numero        = row.d.Numero,
                    Cuenta        = row.d.Cuenta,
                    Nombre        = row.d.Nombre,
                    Tipomedia     = row.d.Tipomedia,
                    NombreTipoMedia = row.TipoNombre,
                    Interno       = row.d.Interno,
                    Fechahora     = row.d.Fechahora,
                    Bytes         = data.Length,
                    Texto         = Encoding.UTF8.GetString(data)
                };
            }
            catch (Exception ex)
            {
                // The error is logged with Numero and Cuenta, then rethrown unchanged with its
                // original stack trace.
                Comunes.MyLogger.logger.Error(ex,
                    "Error al leer documento CRM: Numero={Numero} Cuenta={Cuenta}", numero, cuenta);
                throw;
            }
        }

        public async Task<List<AccesoRemotoDTO>> ObtenerAccesosRemotosAsync(int cuenta)
        {
            try
            {
                string? aliasUsuario = _httpContextAccessor.HttpContext?.User.GetAlias();
                if (string.IsNullOrEmpty(aliasUsuario))
                {
                    Comunes.MyLogger.logger.Warning(
                        "No se pudo obtener el alias del usuario autenticado");
                    return new List<AccesoRemotoDTO>();
                }

                using SabioDbContext.SabioDbContext context = _dbContextFactory.CreateDbContext(aliasUsuario);
                // If the account has no such document, data stays null and is passed to the parser
                // as null.
                byte[]? data = await context.Crm_Documentos
                    .AsNoTracking()
                    .Where(d => d.Cuenta == cuenta && d.Nombre == "Accesos remotos.json")
                    .Select(d => d.Data)
                    .FirstOrDefaultAsync();

                return CrmAccesosRemotosParser.Parsear(data);
            }
            catch (Exception ex)
            {
                // Failures from both the query and the parser are logged with Cuenta and then
                // rethrown.
                Comunes.MyLogger.logger.Error(ex,
                    "Error al leer accesos remotos CRM: Cuenta={Cuenta}", cuenta);
                throw;
            }
        }
    }
}
