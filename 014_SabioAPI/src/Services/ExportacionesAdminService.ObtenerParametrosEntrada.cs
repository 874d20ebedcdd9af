/*
 * Builds the input parameters for export numero by merging the caller's filters with that export's
 * stored parameter definitions. Defined keys are typed from the supplied value or filled from a
 * default, and undefined input keys pass through unchanged.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs;
using QuataTia.DTOs.Exportaciones;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace SabioAPI.Services
{
    public partial class ExportacionesAdminService: IExportacionesAdminService
    {
        private static async Task<Dictionary<string, object>> ObtenerParametrosEntradaAsync(int numero, Dictionary<string, object> filtrosInput, SabioDbContext.SabioDbContext db)
        {
            // Keys match case-insensitively, so a supplied "Fecha" meets a definition keyed
            // "fecha".
            Dictionary<string, object> filtros = new(StringComparer.OrdinalIgnoreCase);
            if (filtrosInput != null)
                foreach (var kv in filtrosInput)
                    filtros[kv.Key] = FiltrosVarios.Desempaquetar(kv.Value);

            var paramsDef = await db.Entradaexportaciones
                .AsNoTracking()
                .Where(e => e.Numexp == numero)
                .Select(e => new { e.Key, e.Valdef, e.Tipo, e.Opcion })
                .ToListAsync();

            foreach (var def in paramsDef)
            {
                string key = def.Key ?? string.Empty;
                if (string.IsNullOrEmpty(key)) continue;
                bool encontrado = filtros.TryGetValue(key, out object up);
                // A missing key takes Valdef, while a supplied but empty value takes Valdef only
                // when Opcion is true and is otherwise converted from null.
                if (!encontrado || EsValorVacio(up))
                    filtros[key] = ConvertirValorEntrada(encontrado && !def.Opcion.GetValueOrDefault() ? null : def.Valdef, def.Tipo);
                else                            
                    filtros[key] = TiparValorEntrada(up, def.Tipo);
            }

            return filtros;
        }
    }
}
