/*
 * Serves read-only delivery data from a per-company database chosen by the caller's "Alias" claim.
 * Each public method resolves that alias, opens its own context from the factory, runs one
 * no-tracking query over a delivery view, and wraps the rows in a response DTO. Errors come back
 * inside the response rather than being thrown: no alias gives a 500, an empty result gives a 404,
 * and any exception gives a 500 carrying the exception message, which is also logged. The methods
 * share no state beyond the two injected services, so they can be called in any order.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using Comunes;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Brarilin;

namespace SabioAPI.Services;

public class BrarilinService : IBrarilinService
{
    /// <summary>
    /// Gives access to the current request's user; only ObtenerAlias reads it.
    /// </summary>
    private readonly IHttpContextAccessor _contextAccessor;
    /// <summary>
    /// Builds a database context for a given alias; each method creates one per call and disposes
    /// it.
    /// </summary>
    private readonly ISabioDbContextFactory _sabioDbContextFactory;

    public BrarilinService(
        IHttpContextAccessor httpContextAccessor,
        ISabioDbContextFactory sabioDbContextFactory)
    {
        _contextAccessor = httpContextAccessor;
        _sabioDbContextFactory = sabioDbContextFactory;
    }

    /// <summary>
    /// Returns null when there is no current request, no user, or no "Alias" claim. The first
    /// matching claim wins, and it is lowercased, so "EmpresaA" and "empresaa" select the same
    /// context.
    /// </summary>
    private string ObtenerAlias()
    {
        var httpContext = _contextAccessor.HttpContext;
        if (httpContext is null) return null;
        var user = httpContext.User;
        if (user is null) return null;
        return user.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
    }
    
    //selectsql /clientes_repatro
    public async Task<ObtenerSelectSqlResponseDTO> GetSelectSql(int idcliente)
    {
        var response = new ObtenerSelectSqlResponseDTO();
        try
        {
            var alias = ObtenerAlias();
            // An empty alias is handled the same as a missing one, and it is reported as a 500
            // rather than an authorization error.
            if (string.IsNullOrEmpty(alias))
            {
                MyLogger.logger.Error("No se pudo identificar la empresa del usuario.");
                response.Success = false;
                response.Error = new ErrorModelDTO
                {
                    ErrorTitle = "No se pudo identificar la empresa.",
                    StatusCode = 500,
                    Detail = "No se pudo identificar la empresa del usuario."
                };
                return response;
            }

            // The using declaration disposes the context when the try block is left, whether by a
            // return or an exception, and before the catch block runs.
            using var db = _sabioDbContextFactory.CreateDbContext(alias);

            // Filters by client id and takes the first row. If the view holds several rows for one
            // client, only one is returned, and with no ordering which one is not defined. Null
            // text columns become "", so the DTO's strings are never null.
            var cliente = await db.V_Clientes_Reparto
                .AsNoTracking()
                .Where(v => v.Idcliente == idcliente)
                .Select(v => new SelectSqlModelDTO
                {
                    idcliente   = v.Idcliente,
                    razonsocial = v.Razonsocial ?? "",
                    cuit        = v.Cuit ?? "",
                    direccion   = v.Direccion ?? "",
                    telefono    = v.Telefono ?? "",
                    mail        = v.Mail ?? ""
                })
                .FirstOrDefaultAsync();

            // No matching client gives a 404 response with selectsql left unset.
            if (cliente is not null)
            {
                response.selectsql = cliente;
                return response;
            }

            response.Success = false;
            response.Error = new ErrorModelDTO
            {
                ErrorTitle = "No se encontraron registros.",
                StatusCode = 404,
                Detail = "No se encontraron registros."
            };
            return response;
        }
        catch (Exception ex)
        {
            // Covers failures from both the factory and the query. Detail passes the raw exception
            // message back to the caller.
            response.Success = false;
            response.Error = new ErrorModelDTO
            {
                ErrorTitle = "Error al obtener registros.",
                StatusCode = 500,
                Detail = ex.Message
            };
            MyLogger.logger.Error("Error al obtener registros de la vista v_clientes_reparto para Brarilin selectsql: " + ex.Message);
            return response;
        }
    }

    //selectsql1/bultos por cliente
    public async Task<ObtenerSelectSql1ResponseDTO> GetSelectSql1()
    {
        var response = new ObtenerSelectSql1ResponseDTO();
        try
        {
            var alias = ObtenerAlias();
            if (string.IsNullOrEmpty(alias))
            {
                MyLogger.logger.Error("No se pudo identificar la empresa del usuario.");
                response.Success = false;
                response.Error = new ErrorModelDTO
                {
                    ErrorTitle = "No se pudo identificar la empresa.",
                    StatusCode = 500,
                    Detail = "No se pudo identificar la empresa del usuario."
                };
                return response;
            }

            // Same alias-to-context step as GetSelectSql; the query below reads every row of the
            // view, with no filter.
            using var db = _sabioDbContextFactory.CreateDbContext(alias);

            // Agrupamos las salidas por cliente y calculamos el total de bultos
            var bultosPorCliente = await db.V_Salida_Reparto
                .AsNoTracking()
                .GroupBy(s => s.Idcliente)
                .Select(g => new SelectSql1ModelDTO
                {
                    idcliente = g.Key,
                    bultos = g.Sum(s => (long) s.Bultos)
                })
                .ToListAsync();

            // The query yields one row per distinct idcliente. Bultos is cast to long before
            // summing, so large totals fit in the long result. For example, rows (5,3), (5,4),
            // (7,2) as (idcliente, bultos) give {5: 7} and {7: 2}. An empty view gives an empty
            // list, which is reported as a 404.
            if (bultosPorCliente is not null && bultosPorCliente.Count > 0)
            {
                response.selectsql1 = bultosPorCliente;
                return response;
            }

            response.Success = false;
            response.Error = new ErrorModelDTO
            {
                ErrorTitle = "No se encontraron registros.",
                StatusCode = 404,
                Detail = "No se encontraron registros."
            };
            return response;
        }
        catch (Exception ex)
        {
            response.Success = false;
            response.Error = new ErrorModelDTO
            {
                ErrorTitle = "Error al obtener registros.",
                StatusCode = 500,
                Detail = ex.Message
            };
            // The log text names the view and the endpoint, which lets messages from the three
            // grouping methods be told apart.
            MyLogger.logger.Error("Error al obtener registros de la vista v_salida_reparto para Brarilin en selectsql1: " + ex.Message);
            return response;
        }
    }

    //selectsql2/bultos por numero de pedido
    public async Task<ObtenerSelectSql2ResponseDTO> GetSelectSql2()
    {
        var response = new ObtenerSelectSql2ResponseDTO();
        try
        {
            var alias = ObtenerAlias();
            if (string.IsNullOrEmpty(alias))
            {
                MyLogger.logger.Error("No se pudo identificar la empresa del usuario.");
                response.Success = false;
                response.Error = new ErrorModelDTO
                {
                    ErrorTitle = "No se pudo identificar la empresa.",
                    StatusCode = 500,
                    Detail = "No se pudo identificar la empresa del usuario."
                };
                return response;
            }

            using var db = _sabioDbContextFactory.CreateDbContext(alias);

            // Groups by Numero instead of client. Rows (100,2), (100,1), (101,4) as (numero,
            // bultos) give {100: 3} and {101: 4}.
            var bultosPorNumero = await db.V_Salida_Reparto
                .AsNoTracking()
                .GroupBy(s => s.Numero)
                .Select(g => new SelectSql2ModelDTO
                {
                    numero = g.Key,
                    bultos = g.Sum(s => (long) s.Bultos)
                })
                .ToListAsync();

            // An empty list means the view had no rows and leads to the 404 branch below.
            if (bultosPorNumero is not null && bultosPorNumero.Count > 0)
            {
                response.selectsql2 = bultosPorNumero;
                return response;
            }

            response.Success = false;
            response.Error = new ErrorModelDTO
            {
                ErrorTitle = "No se encontraron registros.",
                StatusCode = 404,
                Detail = "No se encontraron registros."
            };
            return response;
        }
        catch (Exception ex)
        {
            response.Success = false;
            response.Error = new ErrorModelDTO
            {
                ErrorTitle = "Error al obtener registros.",
                StatusCode = 500,
                Detail = ex.Message
            };
            MyLogger.logger.Error("Error al obtener registros de la vista v_salida_reparto para Brarilin en selectsql2: " + ex.Message);
            return response;
        }
    }


    
    
    
    
    //selectsql3/bultos por numero de pedido
    public async Task<ObtenerSelectSql3ResponseDTO> GetSelectSql3()
{
    var response = new ObtenerSelectSql3ResponseDTO();
    try
    {
        var alias = ObtenerAlias();
        if (string.IsNullOrEmpty(alias))
        {
            MyLogger.logger.Error("No se pudo identificar la empresa del usuario.");
            response.Success = false;
            response.Error = new ErrorModelDTO
            {
                ErrorTitle = "No se pudo identificar la empresa.",
                StatusCode = 500,
                Detail = "No se pudo identificar la empresa del usuario."
            };
            return response;
        }

        using var db = _sabioDbContextFactory.CreateDbContext(alias);

        // Groups on a six-column composite key, so one Numero yields several rows whenever any
        // other key column differs. For example, pedido 100 split between two repartidores gives
        // two rows, each with its own bultos total. Null nrocomprobante, id_repart and repartidor
        // become "", while numero, idcliente and comprobante pass through as grouped.
        var bultosPorNumero = await db.V_Salida_Reparto
            .AsNoTracking()
            .GroupBy(s => new { s.Numero, s.Idcliente, s.Comprobante, s.Nrocomprobante, s.Id_Repart, s.Repartidor })
            .Select(g => new SelectSql3ModelDTO
            {
                numero = g.Key.Numero,
                idcliente = g.Key.Idcliente,
                comprobante = g.Key.Comprobante,
                bultos = g.Sum(s => (long) s.Bultos),
                nrocomprobante = g.Key.Nrocomprobante ?? "",
                id_repart = g.Key.Id_Repart ?? "",
                repartidor = g.Key.Repartidor ?? ""
            })
            .ToListAsync();

        // The null-conditional comparison is false both for null and for an empty list, so this
        // check matches the explicit checks in the other methods.
        if (bultosPorNumero?.Count > 0)
        {
            response.selectsql3 = bultosPorNumero;
            return response;
        }

        response.Success = false;
        response.Error = new ErrorModelDTO
        {
            ErrorTitle = "No se encontraron registros.",
            StatusCode = 404,
            Detail = "No se encontraron registros."
        };
        return response;
    }
    catch (Exception ex)
    {
        // Same error shape as the other methods: Success false, status 500 and the exception
        // message, so callers can handle all four endpoints alike.
        response.Success = false;
        response.Error = new ErrorModelDTO
        {
            ErrorTitle = "Error al obtener registros.",
            StatusCode = 500,
            Detail = ex.Message
        };
        MyLogger.logger.Error("Error al obtener registros de la vista v_salida_reparto para Brarilin en selectsql3: " + ex.Message);
        return response;
    }
}



}
