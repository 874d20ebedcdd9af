/*
 * Returns one page of stock movement headers for a single voucher code and adds detail and name
 * data to each row. Paging values are normalised and the company alias opens a per-company
 * context. Optional filters narrow the headers, which are counted and then paged. Detail rows are
 * grouped only for the headers on the page, and deposit and user names come from in-memory
 * lookups. Failures come back as an error response instead of an exception.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Stock.MovimientosStock;
using SabioDbContext;
using SabioAPI.Helpers;
using SabioAPI.Interfaces;

namespace SabioAPI.Services.Stock
{
    public partial class MovimientosStockService : IMovimientosStockService
    {
        public async Task<MovStockConsultaResponseDTO> ConsultarAsync(MovStockConsultaFiltrosDTO filtros)
        {
            try
            {
                filtros ??= new MovStockConsultaFiltrosDTO();
                // Page is at least 1, and a size of zero or less becomes 50 before clamping to
                // PageSizeMax, so Pagina 0 and PageSize -3 give page 1 of size 50.
                int pagina = Math.Max(1, filtros.Pagina);
                int pageSize = filtros.PageSize <= 0 ? 50 : filtros.PageSize;
                pageSize = Math.Clamp(pageSize, 1, PageSizeMax);

                string? alias = ObtenerAlias();
                if (alias == null)
                {
                    return ErrorConsulta("No se pudo identificar la empresa.");
                }
                if (string.IsNullOrWhiteSpace(filtros.Compro))
                {
                    return ErrorConsulta("Indique el código de comprobante.");
                }

                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                var compro = filtros.Compro.Trim();

                IQueryable<Mov_ArticulosModel> q = db.Mov_Articulos.AsNoTracking()
                    .Where(m => m.Compro == compro);

                if (filtros.FechaDesde.HasValue)
                    q = q.Where(m => m.Fecha >= filtros.FechaDesde.Value.Date);
                // The upper bound covers the whole FechaHasta day, up to the last tick before the
                // next midnight.
                if (filtros.FechaHasta.HasValue)
                    q = q.Where(m => m.Fecha <= filtros.FechaHasta.Value.Date.AddDays(1).AddTicks(-1));
                if (filtros.Deposito > 0)
                    q = q.Where(m => m.Deposi == filtros.Deposito);
                if (!string.IsNullOrWhiteSpace(filtros.SearchText))
                {
                    // Both sides are upper-cased, so the match ignores letter case.
                    string st = filtros.SearchText.Trim().ToUpperInvariant();
                    q = q.Where(m =>
                        (m.Nrocom != null && m.Nrocom.ToUpper().Contains(st)) ||
                        (m.Observ != null && m.Observ.ToUpper().Contains(st)));
                }

                // Nroint breaks ties between equal dates, so Skip/Take pages neither overlap nor
                // skip rows.
                IOrderedQueryable<Mov_ArticulosModel> ordenado = q
                    .OrderByDescending(m => m.Fecha)
                    .ThenByDescending(m => m.Nroint);

                // The count runs before paging, so TotalCount covers every match and not just this
                // page.
                int totalCount = await ordenado.CountAsync();
                List<Mov_ArticulosModel> filas = await ordenado
                    .Skip((pagina - 1) * pageSize)
                    .Take(pageSize)
                    .ToListAsync();

                var nroints = filas.Select(f => f.Nroint).ToList();
                // Only this page's headers are aggregated, and a null Cantid adds 0 to Total but
                // still counts as a line.
                var agg = await db.Det_Mov_Articulos.AsNoTracking()
                    .Where(d => nroints.Contains(d.Nroint))
                    .GroupBy(d => d.Nroint)
                    .Select(g => new { Nroint = g.Key, Lineas = g.Count(), Total = g.Sum(x => x.Cantid ?? 0) })
                    .ToListAsync();
                var aggDict = agg.ToDictionary(x => x.Nroint);

                var deps = await db.Depositos.AsNoTracking().ToDictionaryAsync(d => d.Numero, d => d.Nombre);
                var usuarios = await db.Usuarios.AsNoTracking().ToDictionaryAsync(u => u.Numero, u => u.Nombre);

                var items = filas.Select(f => new MovStockConsultaItemDTO
                {
                    Compro = f.Compro ?? "",
                    Nroint = f.Nroint,
                    Nrocom = f.Nrocom,
                    Fecha = f.Fecha?.Date,
                    Deposi = f.Deposi,
                    NomDep = f.Deposi > 0 && deps.TryGetValue(f.Deposi, out string? descDep) ? descDep : null,
                    Usuario = f.Usuario,
                    NomRespon = f.Usuario > 0 && usuarios.TryGetValue(f.Usuario, out string? descUsu) ? descUsu : null,
                    Observ = f.Observ,
                    CantidadLineas = aggDict.TryGetValue(f.Nroint, out var a) ? a.Lineas : 0,
                    TotalCantidad = aggDict.TryGetValue(f.Nroint, out a) ? a.Total : 0m
                }).ToList();

                return new MovStockConsultaResponseDTO
                {
                    Success = true,
                    Items = items,
                    TotalCount = totalCount,
                    Pagina = pagina,
                    PageSize = pageSize,
                    TotalPaginas = pageSize > 0 ? (int)Math.Ceiling(totalCount / (double)pageSize) : 0
                };
            }
            catch (Exception ex)
            {
                // Any failure, including a duplicate key while building the lookup dictionaries,
                // is logged and returned as a failed response.
                MyLogger.logger.Error(ex, "MovimientosStockService.ConsultarAsync");
                return ErrorConsulta("Error al consultar movimientos de stock.");
            }
        }
    }
}
