/*
 * Lists pending delivery notes for the caller: it reads matching rows from the
 * V_Repartos_Pendientes view, groups them into one header per Idremito with package count, weight
 * and volume, sorts them newest order first, and returns one page. The caller's "Alias" claim,
 * lowercased, opens a database context scoped to that user. Without that claim it returns an
 * unauthorized error before touching the database. Any exception is logged and turned into a
 * generic error response instead of being thrown.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Repartos;
using SabioDbContext;

namespace SabioAPI.Services;

public class RemitosPendientesService : ServiceErrorBase, SabioAPI.Interfaces.IRemitosPendientesService
{
    /// <summary>
    /// Builds a database context per call from the lowercased user alias.
    /// </summary>
    private readonly ISabioDbContextFactory _sabioDbContextFactory;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public RemitosPendientesService(
        ISabioDbContextFactory sabioDbContextFactory,
        IHttpContextAccessor httpContextAccessor)
    {
        _sabioDbContextFactory = sabioDbContextFactory;
        _httpContextAccessor = httpContextAccessor;
    }

    public async Task<ObtenerRemitosPendientesResponseDTO> ObtenerRemitosPendientesAsync(FiltrosRemitosPendientesDTO filtros)
    {
        var response = new ObtenerRemitosPendientesResponseDTO();

        try
        {
            // Missing HttpContext, user or "Alias" claim all yield null here, which the next check
            // treats as unauthorized.
            var username = _httpContextAccessor.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

            if (string.IsNullOrEmpty(username))
            {
                response.Success = false;
                response.Error = ServiceErrorBase.CreateUnauthorizedError();
                return response;
            }

            // An absent range defaults to the last 15 days, ending at today's date.
            var fechaDesde = filtros.FechaPedidoDesde ?? DateTime.Today.AddDays(-15);
            var fechaHasta = filtros.FechaPedidoHasta ?? DateTime.Today;
            // Inputs are clamped: a page of 0 or below becomes 1, and a PageSize of 0 becomes 1
            // while 250 becomes 100.
            var pagina = Math.Max(1, filtros.Pagina);
            var pageSize = Math.Clamp(filtros.PageSize, 1, 100);

            using var context = _sabioDbContextFactory.CreateDbContext(username);
            var query = context.V_Repartos_Pendientes
                .AsNoTracking()
                .Where(r => r.Idremito != null)
                .Where(r => r.Fecha_Pedido != null && r.Fecha_Pedido >= fechaDesde && r.Fecha_Pedido <= fechaHasta);

            // Each optional filter is added only when its value is present, and all of them
            // combine with AND.
            if (filtros.Zona != null)
                query = query.Where(r => r.Zona == filtros.Zona.Value);
            if (filtros.Cliente != null)
                query = query.Where(r => r.Ctacte == filtros.Cliente.Value);
            if (filtros.Vendedor != null)
                query = query.Where(r => r.Vended == filtros.Vendedor.Value);
            if (filtros.Localidad != null)
                query = query.Where(r => r.Idlocali == filtros.Localidad.Value);
            if (filtros.Provincia != null)
                query = query.Where(r => r.Idprovincia == filtros.Provincia.Value);
            if (filtros.Transporte != null)
                query = query.Where(r => r.Idtransporte == filtros.Transporte.Value);

            // Grouping, totals, sorting and paging all happen in memory after this point, so every
            // matching row is loaded, not just one page.
            var registros = await query.ToListAsync();

            var cabecerasOrdenadas = registros
                .GroupBy(r => r.Idremito!.Value)
                .Select(g =>
                {
                    // Header fields come from the group's first row. The query sets no order, so
                    // that is whichever row the view returned first.
                    var cabecera = g.First();
                    // Rows with a null Bulto count together as one package.
                    var cantidadBultos = g.Select(x => x.Bulto).Distinct().Count();
                    // Per package, a nonzero Peso_Bulto on its first row wins; otherwise
                    // Peso×Cantid is summed. Example: package A with Peso_Bulto 12, plus package B
                    // with no package weight and rows 2×3 and 1×4, gives 12+10=22.
                    var pesoTotal = g.GroupBy(x => x.Bulto)
                        .Sum(bulto => bulto.First().Peso_Bulto is decimal pesoBulto && pesoBulto != 0m
                            ? pesoBulto
                            : bulto.Sum(x => (x.Peso ?? 0m) * (x.Cantid ?? 0)));
                    // Volume ignores packages and is simply Volumen×Cantid summed over every row
                    // of the delivery note.
                    var volumenTotal = g.Sum(x => (x.Volumen ?? 0m) * (x.Cantid ?? 0));

                    return new CabeceraRemitoPendienteDTO
                    {
                        Idremito = cabecera.Idremito!.Value,
                        Compro_Remito = cabecera.Compro_Remito,
                        Nrocom_Remito = cabecera.Nrocom_Remito,
                        Idpedido = cabecera.Idpedido,
                        Compro = cabecera.Compro,
                        Nrocom = cabecera.Nrocom,
                        Ctacte = cabecera.Ctacte,
                        Fecha_Pedido = cabecera.Fecha_Pedido,
                        Atenci = cabecera.Atenci,
                        Obsolmedorn_Pedido = cabecera.Obsolmedorn_Pedido,
                        Cliente = cabecera.Cliente,
                        Zona = cabecera.Zona,
                        Nombre_Zona = cabecera.Nombre_Zona,
                        Domici = cabecera.Domici,
                        Barrio = cabecera.Barrio,
                        Idlocali = cabecera.Idlocali,
                        Localidad = cabecera.Localidad,
                        Idprovincia = cabecera.Idprovincia,
                        Provincia = cabecera.Provincia,
                        Codpos = cabecera.Codpos,
                        Telefo = cabecera.Telefo,
                        Movil = cabecera.Movil,
                        Identi = cabecera.Identi,
                        Cuit = cabecera.Cuit,
                        Vended = cabecera.Vended,
                        Nombre_Vendedor = cabecera.Nombre_Vendedor,
                        Idtransporte = cabecera.Idtransporte,
                        Transporte = cabecera.Transporte,
                        Bultos = cantidadBultos,
                        Peso = pesoTotal,
                        Volumen = volumenTotal
                    };
                })
                .OrderByDescending(r => r.Fecha_Pedido)
                .ToList();

            // This counts grouped delivery notes, not view rows.
            var totalCount = cabecerasOrdenadas.Count;
            var cabeceras = cabecerasOrdenadas
                .Skip((pagina - 1) * pageSize)
                .Take(pageSize)
                .ToList();

            response.Remitos = cabeceras;
            response.TotalCount = totalCount;
            response.Pagina = pagina;
            response.PageSize = pageSize;
            // Example: 45 delivery notes with pageSize 20 give Ceiling(2.25)=3 pages, and page 3
            // skips 40 and returns 5.
            response.TotalPages = totalCount == 0 ? 0 : (int)Math.Ceiling((double)totalCount / pageSize);

            return response;
        }
        catch (Exception ex)
        {
            // The partially filled response is returned with the error, so callers must check
            // Success.
            response.Success = false;
            response.Error = ServiceErrorBase.CreateGenericError("Error al obtener remitos pendientes.", ex);
            Comunes.MyLogger.logger.Error(ex, "Error en RemitosPendientesService.ObtenerRemitosPendientesAsync");
            return response;
        }
    }
}
