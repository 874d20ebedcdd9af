using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.Trazabilidad;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes;

/// <summary>Consulta trazabilidad de comprobantes a partir de <c>V_COMPROBANTES_BASE</c>.</summary>
public partial class TrazabilidadComprobantesService : ServiceErrorBase, ITrazabilidadComprobantesService
{
    /// <summary>Carga los nodos de V_COMPROBANTES_BASE cuyos asientos están en <paramref name="ids"/>, filtrando opcionalmente por tabla de origen.</summary>
    private static async Task<List<TrazaNodoDTO>> LeerNodosAsync(SabioDbContext.SabioDbContext db, List<int> ids, string? tabla, CancellationToken cancellationToken)
    {
        if (ids.Count == 0)
        {
            return new List<TrazaNodoDTO>();
        }

        var filas = await db.V_Comprobantes_Base.AsNoTracking()
            .Where(v => v.Asient != null && ids.Contains(v.Asient.Value) && (tabla == null || v.Tabla == tabla))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        return filas.Select(MapearNodo).ToList();
    }

    /// <summary>Indica si la tabla de origen es MOVNOCONTABLES (constancia no contable).</summary>
    private static bool EsNoContable(string? tabla)
        => string.Equals(tabla?.Trim(), TablaNoContables, StringComparison.OrdinalIgnoreCase);

    private static string Clave(int asient, string tabla) => $"{tabla}:{asient}";

    /// <summary>Resuelve el alias efectivo: el recibido por query string o, en su defecto, el claim <c>Alias</c> del token JWT.</summary>
    private string? ResolverAlias(string? aliasEmpresa)
    {
        if (!string.IsNullOrWhiteSpace(aliasEmpresa))
        {
            return aliasEmpresa.ToLower();
        }
        return _contextAccessor.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
    }
}
