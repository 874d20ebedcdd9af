/*
 * Lists companies from V_Crm_Equipos for the CRM hub, with one entry per Numint and CUIT pair,
 * paged by company instead of by equipment row. The database context is opened for the caller's
 * alias. Optional filters are applied in the query, and rows without a CUIT or name are discarded.
 * Deduplication, sorting and paging then happen in memory. Any exception is logged and returned as
 * a generic error.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Extensions;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM
{
    public partial class CRMEmpresasHubService
    {
        /// <summary>
        /// Las empresas de V_Crm_Equipos (una por Numint/CUIT) con los mismos filtros que el listado de
        /// equipos; la página cuenta empresas. Sin alias, 401.
        /// </summary>
        public async Task<EmpresasHubResponseDTO> ListarAsync(
            string? nombre = null, string? cuit = null, int? numint = null, int? estado = null,
            bool? test = null, bool? inactivos = null, int pagina = 1, int registros = 50)
        {
            var alias = _httpContextAccessor.HttpContext?.User.GetAlias();
            if (string.IsNullOrEmpty(alias))
                return new EmpresasHubResponseDTO { Success = false, Error = CreateUnauthorizedError() };
            try
            {
                // The context is created per call for the caller's alias and disposed at the end.
                using var context = _dbContextFactory.CreateDbContext(alias);
                IQueryable<SabioDbContext.V_Crm_EquiposModel> query = context.V_Crm_Equipos.AsNoTracking();
                if (!string.IsNullOrEmpty(nombre))
                {
                    // Both sides are upper-cased, so the name match is case-insensitive.
                    var nombreUpper = nombre.ToUpper();
                    query = query.Where(e => e.Nombre != null && e.Nombre.ToUpper().Contains(nombreUpper));
                }
                if (!string.IsNullOrEmpty(cuit))
                {
                    var cuitUpper = cuit.Trim().ToUpper();
                    // A digits-only copy lets a stored CUIT match whether or not dashes are typed.
                    // For example, "30-12345678-9" also tries "30123456789"; input with no digits
                    // uses only the raw match.
                    var cuitDigitos = new string(cuitUpper.Where(char.IsDigit).ToArray());
                    query = query.Where(e => e.Cuit != null &&
                        (e.Cuit.ToUpper().Contains(cuitUpper) || (cuitDigitos.Length > 0 && e.Cuit.ToUpper().Contains(cuitDigitos))));
                }
                if (numint.HasValue) query = query.Where(e => e.Numint == numint.Value);
                if (estado.HasValue) query = query.Where(e => e.Nro_Estado == estado.Value);
                // Test is stored as a short: true filters on 1, false on 0.
                if (test.HasValue) query = query.Where(e => e.Test == (short?)(test.Value ? 1 : 0));
                // inactivos true keeps Estado_Equipo 1, false keeps null or 0, and null applies no
                // filter.
                if (inactivos == true) query = query.Where(e => e.Estado_Equipo == 1);
                else if (inactivos == false) query = query.Where(e => e.Estado_Equipo == null || e.Estado_Equipo == 0);

                var filas = await query
                    .Where(e => e.Cuit != null && e.Cuit != "" && e.Nombre != null && e.Nombre != "")
                    .Select(e => new { e.Numint, e.Cuit, e.Nombre, e.Nro_Estado, e.Estado_Comercial })
                    .ToListAsync();
                // Grouping runs in memory after the rows are loaded. Which row of a group survives
                // is not fixed, because nothing orders the rows beforehand.
                var empresas = filas
                    .GroupBy(e => new { e.Numint, e.Cuit })
                    .Select(g => g.First())
                    .OrderBy(e => e.Nombre)
                    .Select(e => new EmpresaHubItemDTO
                    {
                        Numint = e.Numint,
                        Cuit = e.Cuit!,
                        Nombre = e.Nombre!,
                        NroEstado = e.Nro_Estado ?? 0,
                        EstadoComercial = string.IsNullOrWhiteSpace(e.Estado_Comercial) ? "Sin Estado" : e.Estado_Comercial,
                    })
                    .ToList();
                // A page of 0 or less is treated as the first page. For example, pagina 3 with
                // registros 50 skips 100 companies. Total counts every company before paging.
                int saltar = pagina > 0 ? (pagina - 1) * registros : 0;
                return new EmpresasHubResponseDTO
                {
                    Success = true,
                    Total = empresas.Count,
                    Empresas = empresas.Skip(saltar).Take(registros).ToList(),
                };
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al listar las empresas del Hub");
                return new EmpresasHubResponseDTO { Success = false, Error = CreateGenericError("Error al listar las empresas", ex) };
            }
        }
    }
}
