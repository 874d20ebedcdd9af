/*
 * Lists export schemas from the system database, joined with their tasks, and attaches the list of
 * active registered APIs to each one. The API list comes from a cache. With soloConArchivos,
 * schemas are narrowed to the export codes present in the caller's company database.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using SabioAPI.Interfaces;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Exportaciones;
using SabioDbContext;
using RalbeTia.Sdk;

namespace SabioAPI.Services
{
    public partial class ExportacionesAdminService : IExportacionesAdminService
    {
        // soloConArchivos=false: pantalla CRUD (todos). true: solicitudes (solo los que aparecen en exportaciones_defi).
        public async Task<List<ExportacionEsquemaDTO>> ListarEsquemasAsync(bool soloConArchivos = false)
        {
            // The cache key has no alias in it, so every call shares one list until the entry is
            // rebuilt. Every schema gets this same list.
            var apis = await _cache.GetOrCreateAsync(
                "exportaciones:api_auth:all",
                async () =>
                {
                    await using var db = _dbFactory.CreateSystemDbContext();
                    return await db.ApiAuth.Where(a => a.Activo==true).ToListAsync();
                });

            await using var dbSis = _dbFactory.CreateSystemDbContext();
            // This is an inner join, so a schema with no task is left out and a schema with
            // several tasks appears once per task.
            var query = from e in dbSis.Esquemas
                        join t in dbSis.Tareas on e.Id equals t.Esquema
                        select new { e, t };
            if (soloConArchivos)
            {
                var aliasActual = GetAlias();
                await using var dbSrc = _dbFactory.CreateDbContext(aliasActual);
                var codigos = await dbSrc.ExportacionesDefis
                    .Select(d => d.CodigoExp.ToUpper())
                    .Distinct()
                    .ToListAsync();
                query = query.Where(x => codigos.Contains(x.e.Name.ToUpper()));
            }

            // Rows are ordered by schema name in the database before they are mapped.
            var esquemas = await query.OrderBy(x => x.e.Name).ToListAsync();

            // A blank task description becomes null.
            return esquemas
                .Select(x => new ExportacionEsquemaDTO
                {
                    Id = x.e.Id,
                    Nombre = x.e.Name,
                    Descripcion = string.IsNullOrWhiteSpace(x.t.Descripcion) ? null : x.t.Descripcion,
                    TieneArchivos = false, // se sirve desde /lista, no desde el detalle del esquema
                    Apis = apis.Select(a => new ApiRegistradaDTO
                        { Id = a.Id, Nombre = a.Nombre ?? string.Empty, Estado = a.Estado, Clase = a.Clase }).ToList(),
                })
                .ToList();
        }
    }
}
