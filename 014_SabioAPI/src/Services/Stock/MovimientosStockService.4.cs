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
                int pagina = Math.Max(1, filtros.Pagina);
                // Zero or negative page size falls back to 50, then is capped at PageSizeMax; page
                // is at least 1.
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
                if (filtros.FechaHasta.HasValue)
                    q = q.Where(m => m.Fecha <= filtros.FechaHasta.Value.Date.AddDays(1).AddTicks(-1));
                if (filtros.Deposito > 0)
                    q = q.Where(m => m.Deposi == filtros.Deposito);
                if (!string.IsNullOrWhiteSpace(filtros.SearchText))
                {
                    // Both sides are compared upper-cased, so the search ignores case whatever the
                    // column collation is.
                    string st = filtros.SearchText.Trim().ToUpperInvariant();
                    q = q.Where(m =>
                        (m.Nrocom != null && m.Nrocom.ToUpper().Contains(st)) ||
                        (m.Observ != null && m.Observ.ToUpper().Contains(st)));
                }

                IOrderedQueryable<Mov_ArticulosModel> ordenado = q
                    .OrderByDescending(m => m.Fecha)
                    .ThenByDescending(m => m.Nroint);

                int totalCount = await ordenado.CountAsync();
                // Skip/Take run on the same ordering as the count, with Nroint as tiebreaker so
                // rows sharing a Fecha keep a stable position across pages. Page 3 with size 50
                // skips 100 rows.
                List<Mov_ArticulosModel> filas = await ordenado
                    .Skip((pagina - 1) * pageSize)
                    .Take(pageSize)
                    .ToListAsync();

                // Line count and unit total are aggregated only for the Nroint values of the
                // current page, in a single grouped query rather than one per row.
                var nroints = filas.Select(f => f.Nroint).ToList();
                var agg = await db.Det_Mov_Articulos.AsNoTracking()
                    .Where(d => nroints.Contains(d.Nroint))
                    .GroupBy(d => d.Nroint)
                    .Select(g => new { Nroint = g.Key, Lineas = g.Count(), Total = g.Sum(x => x.Cantid ?? 0) })
                    .ToListAsync();
                var aggDict = agg.ToDictionary(x => x.Nroint);

                // Warehouse and user names are loaded whole into dictionaries; a number of 0 or
                // one not found yields a null description.
                var deps = await db.Depositos.AsNoTracking().ToDictionaryAsync(d => d.Numero, d => d.Nombre);
                var usuarios = await db.Usuarios.AsNoTracking().ToDictionaryAsync(u => u.Numero, u => u.Nombre);

                var items = filas.Select(f => new MovStockConsultaItemDTO
                {
                    Compro = f.Compro ?? "",
                    Nroint = f.Nroint,
                    Nrocom = f.Nrocom,
                    Fecha = f.Fecha?.Date.ToString("yyyy-MM-dd"),
                    Deposi = f.Deposi,
                    DepositoDescripcion = f.Deposi > 0 && deps.TryGetValue(f.Deposi, out string? descDep) ? descDep : null,
                    Usuario = f.Usuario,
                    UsuarioDescripcion = f.Usuario > 0 && usuarios.TryGetValue(f.Usuario, out string? descUsu) ? descUsu : null,
                    Observ = f.Observ,
                    CantidadLineas = aggDict.TryGetValue(f.Nroint, out var a) ? a.Lineas : 0,
                    TotalUnidades = aggDict.TryGetValue(f.Nroint, out a) ? a.Total : 0m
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
                MyLogger.logger.Error(ex, "MovimientosStockService.ConsultarAsync");
                return ErrorConsulta("Error al consultar movimientos de stock.");
            }
        }

        #region Helpers privados
        /// <summary>
        /// Returns the voucher number to use, whether it came from a style, and an error message
        /// that is null only on success.
        /// </summary>
        private async Task<(string Compro, bool EsGenerado, string? MensajeError)> ResolverCompro(
            SabioDbContext.SabioDbContext db, string? codigo, bool esGenerado, string? manual, short talonario, int estilo)
        {
            string responsable = PathHelper.ObtenerValorConfig("RentividadStock", "ComproReponsable", PathHelper.ConfigType.ComprobantesApp);
            string comproUsuario = PathHelper.ObtenerValorConfig("RentividadStock", "ComproUsuario", PathHelper.ConfigType.ComprobantesApp);
            string compro;

            if (esGenerado)
            {
                // A given code must exist for the style; otherwise a free number is reserved under
                // the configured responsible and user.
                if (!string.IsNullOrWhiteSpace(codigo))
                {
                    compro = codigo.Trim().ToUpper();
                    if (!await db.Talonarios_Estilos.AnyAsync(te => te.Compro == compro && te.Estilonro == estilo))
                        return (string.Empty, false, $"El comprobante '{compro}' no existe.");
                }
                else
                {
                    var hasta = SistemaHelper.ObtenerParametroDouble("RentividadStock-GenComproHastaIntentos", 99, ListaParametros);
                    var desde = SistemaHelper.ObtenerParametroDouble("RentividadStock-GenComproDesdeIntentos", 1, ListaParametros);
                    // The attempt range comes from system parameters, defaulting to 1 through 99,
                    // and is truncated to int.
                    if (!TalonariosHelper.Tryget_comprobante_disponible_y_reservar(
                        db, talonario, estilo, resp: responsable, a_usuario: comproUsuario,
                        out string comproTemp, vecesDesde: (int)desde, vecesHasta: (int)hasta))
                        return (string.Empty, false, "No se pudo reservar un comprobante disponible.");
                    compro = comproTemp;
                }
            }
            else
            {
                if (string.IsNullOrWhiteSpace(manual))
                    return (string.Empty, false, "Indique el número de comprobante manual.");
                // Manual numbers are limited to 6 characters after trimming, and stored
                // upper-cased.
                if (manual.Trim().Length > 6)
                    return (string.Empty, false, "El comprobante manual no puede exceder 6 caracteres.");
                compro = manual.Trim().ToUpper();
            }

            return (compro, esGenerado, null);
        }
        #endregion
    }
}
