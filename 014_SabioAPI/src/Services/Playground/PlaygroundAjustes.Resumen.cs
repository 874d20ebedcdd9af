/*
 * Builds a read-only summary of one demo database: entity counts, the date of the latest
 * accounting movement, monthly movement counts over six months, and whether a store exists and is
 * visible. An unknown alias returns a failed result without opening a context. All queries share
 * one context opened for the demo's alias. Any exception is logged as a warning and turned into a
 * generic failed result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Playground;
using SabioDbContext;

namespace SabioAPI.Services.Playground
{
    /// <summary>
    /// Resumen de una demo: contadores, movimientos por mes y estado de la tienda. Todo de lectura.
    /// </summary>
    public sealed partial class PlaygroundAjustes
    {
        /// <summary>
        /// Contadores de la demo, movimientos de los últimos seis meses y si tiene tienda activa.
        /// </summary>
        public async Task<PlaygroundResumenDTO> ResumenAsync(string alias, CancellationToken ct)
        {
            // The null-conditional treats a missing entry and an entry without a demo the same
            // way.
            var demo = playground.Obtener(alias)?.Demo;
            if (demo == null)
                return new PlaygroundResumenDTO { Success = false, Error = new ErrorModelDTO { Detail = $"No hay una demo «{alias}»." } };
            try
            {
                await using var db = dbFactory.CreateDbContext(demo.Alias);
                // ConFoto counts distinct article codes, so an article with several images counts
                // once. Customers are Cuentas with Tipo 1 and suppliers those with Tipo 2, and
                // only users with Numero above zero are counted. Casting Fecha to DateTime? makes
                // the max null on an empty table instead of throwing.
                var resumen = new PlaygroundResumenDTO
                {
                    Success = true,
                    Alias = demo.Alias,
                    Articulos = await db.Articulos.CountAsync(ct),
                    ConFoto = await db.Img_Art.Select(i => i.Codart).Distinct().CountAsync(ct),
                    Clientes = await db.Cuentas.CountAsync(c => c.Tipo == 1, ct),
                    Proveedores = await db.Cuentas.CountAsync(c => c.Tipo == 2, ct),
                    Vendedores = await db.Vendedores.CountAsync(ct),
                    Usuarios = await db.Usuarios.CountAsync(u => u.Numero > 0, ct),
                    Depositos = await db.Depositos.CountAsync(ct),
                    Listas = await db.Listaprecios.CountAsync(ct),
                    Contables = await db.Movcontables.CountAsync(ct),
                    NoContables = await db.Movnocontables.CountAsync(ct),
                    Ultimo = await db.Movcontables.MaxAsync(m => (DateTime?)m.Fecha, ct)
                };
                // The window ends at the latest movement, so an older demo still shows its
                // activity. Today is used only when there are no movements.
                DateTime hasta = resumen.Ultimo ?? DateTime.Today;
                // If hasta falls in month 8, desde is the first of month 3, giving six months.
                DateTime desde = new DateTime(hasta.Year, hasta.Month, 1).AddMonths(-5);
                var c = await db.Movcontables.AsNoTracking().Where(m => m.Fecha >= desde)
                    .GroupBy(m => new { m.Fecha.Year, m.Fecha.Month })
                    .Select(g => new { g.Key.Year, g.Key.Month, N = g.Count() }).ToListAsync(ct);
                // Rows with no Fecha fail the filter before Fecha.Value is used in the grouping.
                var nc = await db.Movnocontables.AsNoTracking().Where(m => m.Fecha >= desde)
                    .GroupBy(m => new { Year = m.Fecha.Value.Year, Month = m.Fecha.Value.Month })
                    .Select(g => new { g.Key.Year, g.Key.Month, N = g.Count() }).ToListAsync(ct);
                // Every month gets an entry, with zero where no group matched. hasta is never
                // before the first of its month, so its month is included.
                for (DateTime mes = desde; mes <= hasta; mes = mes.AddMonths(1))
                    resumen.PorMes.Add(new PlaygroundMesDTO
                    {
                        Mes = mes,
                        Contables = c.FirstOrDefault(x => x.Year == mes.Year && x.Month == mes.Month)?.N ?? 0,
                        NoContables = nc.FirstOrDefault(x => x.Year == mes.Year && x.Month == mes.Month)?.N ?? 0
                    });
                List<bool?> tienda = await db.Arbol.AsNoTracking().Where(a => a.Edicio == EdicionTienda).Select(a => a.Oculta).ToListAsync(ct);
                resumen.TieneTienda = tienda.Count > 0;
                // A null Oculta counts as visible. With no store rows, both flags are false.
                resumen.TiendaActiva = tienda.Any(o => o != true);
                return resumen;
            }
            catch (Exception e)
            {
                // The log keeps the alias and the exception, while the returned detail stays
                // generic.
                MyLogger.logger.Warning(e, "Playground: no se pudo leer el resumen de {Alias}", alias);
                return new PlaygroundResumenDTO { Success = false, Error = new ErrorModelDTO { Detail = "No se pudo leer el resumen de la demo." } };
            }
        }
    }
}
