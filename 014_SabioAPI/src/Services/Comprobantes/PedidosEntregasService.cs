using SabioAPI.Services.Domain;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.Pedidos;

namespace SabioAPI.Services.Comprobantes;

/// <summary>
/// Cuánto se entregó de cada renglón de los pedidos —el mismo cálculo del detalle del PDF de pedido, sin el contable.
/// </summary>
public partial class PedidosEntregasService : ServiceErrorBase, IPedidosEntregasService
{
    // Cantidad máxima de pedidos con los que arma el resumen en una llamada (el cuello queda sólo del lado del navegador, en los buckets).
    private const int TopePedidos = 5000;

    private readonly ISabioDbContextFactory _dbFactory;
    private readonly IHttpContextAccessor _http;
    private readonly ISistemaConfigService _sistemaConfig;
    private readonly IStockService _stock;
    private readonly IStockReglasService _stockReglas;
    private readonly ICacheService _cache;
    private IVisibilidadStockService _visibilidadStock;

    public PedidosEntregasService(
        ISabioDbContextFactory sabioDbContextFactory,
        IHttpContextAccessor httpContextAccessor,
        ISistemaConfigService sistemaConfigService,
        IStockService stockService,
        IStockReglasService stockReglasService,
        ICacheService cacheService,
        IVisibilidadStockService visibilidadStock)
    {
        _visibilidadStock = visibilidadStock;
        _dbFactory = sabioDbContextFactory;
        _http = httpContextAccessor;
        _sistemaConfig = sistemaConfigService;
        _stock = stockService;
        _stockReglas = stockReglasService;
        _cache = cacheService;
    }

    public async Task<PedidosEntregasResponseDTO> ResumenAsync(IReadOnlyCollection<int> numints)
    {
        Sesion? sesion = LeerSesion();
        if (sesion == null)
        {
            return new PedidosEntregasResponseDTO { Success = false, Error = CreateUnauthorizedError() };
        }

        // Null input is treated as empty, non-positive ids and repeats are dropped, and at most
        // TopePedidos ids are kept; the rest are ignored without an error.
        List<int> ids = (numints ?? [])
            .Where(n => n > 0)
            .Distinct()
            .Take(TopePedidos)
            .ToList();

        if (ids.Count == 0)
        {
            // An empty id list returns a successful empty response without opening a database
            // context.
            return new PedidosEntregasResponseDTO();
        }

        try
        {
            using var db = _dbFactory.CreateDbContext(sesion.Alias);

            // Sólo los pedidos que el usuario puede abrir en la pantalla; si no puede ver uno, no muestra lo que se entregó de ese pedido.
            List<int> visibles = await VisiblesAsync(db, sesion, ids);

            List<SaldoOrigenReglaHelper.SaldoRenglonNoContable> renglones =
                await SaldoOrigenReglaHelper.SaldosPorComprobanteAsync(db, visibles);

            // Orders with no lines in the balance query do not appear in the response at all.
            List<PedidoEntregaResumenDTO> pedidos = renglones
                .GroupBy(r => r.Cabecera)
                .Select(g => Resumir(g.Key, g))
                .ToList();

            return new PedidosEntregasResponseDTO { Pedidos = pedidos };
        }
        catch (Exception error)
        {
            MyLogger.logger.Error(error, "PedidosEntregas: no se pudo resumir la entrega de {Cantidad} pedidos", ids.Count);
            return new PedidosEntregasResponseDTO { Success = false, Error = CreateGenericError("No se pudo calcular lo entregado de los pedidos.", error) };
        }
    }

    /// <summary>
    /// Detalle de lo entregado de un pedido, renglón por renglón — el mismo cálculo que el bloque "ENTREGADO" del PDF del pedido, separado en cuánto se entregó y cuánto falta de cada art\u00edculo.
    /// </summary>
    public async Task<PedidoEntregasResponseDTO> DetalleAsync(int numint, bool conStock = false)
    {
        Sesion? sesion = LeerSesion();
        if (sesion == null)
        {
            return new PedidoEntregasResponseDTO { Success = false, Error = CreateUnauthorizedError() };
        }

        if (numint <= 0)
        {
            return new PedidoEntregasResponseDTO { Success = false, Error = CreateParameterError("Falta el pedido.") };
        }

        try
        {
            using var db = _dbFactory.CreateDbContext(sesion.Alias);

            // Sólo si el pedido se puede abrir en la pantalla; si no, igual que en el resumen, como si no tuviera entregas.
            List<int> visibles = await VisiblesAsync(db, sesion, [numint]);
            // A non-visible order gets the same not-found answer as a missing one, so its
            // existence is not revealed.
            if (visibles.Count == 0)
            {
                return new PedidoEntregasResponseDTO { Success = false, Error = CreateNotFoundError("No se encontró el pedido.") };
            }

            List<SaldoOrigenReglaHelper.SaldoRenglonNoContable> renglones =
                await SaldoOrigenReglaHelper.SaldosPorComprobanteAsync(db, [numint]);

            // Lines with zero or negative quantity are left out. Lines without Orden go last, and
            // ties are broken by line number.
            List<PedidoRenglonEntregaDTO> lineas = renglones
                .Where(r => r.Cantidad > 0)
                .OrderBy(r => r.Orden ?? short.MaxValue)
                .ThenBy(r => r.Renglon)
                .Select(r =>
                {
                    var (entregado, falta) = Partir(r);
                    return new PedidoRenglonEntregaDTO
                    {
                        CodArt = r.CodArt,
                        Descripcion = r.Descripcion,
                        Pedido = r.Cantidad,
                        Entregado = entregado,
                        Falta = falta
                    };
                })
                .ToList();

            // Sólo lo que falta de cada artículo, para poder contestar "hay stock" del combo de art\u00edculos faltantes en la pantalla del pedido.
            if (conStock && !await _visibilidadStock.OcultoAsync())
            {
                await MarcarStockDeFaltantesAsync(db, sesion.Alias, numint, lineas);
            }

            return new PedidoEntregasResponseDTO
            {
                Resumen = Resumir(numint, renglones),
                Renglones = lineas,
                Entregas = await EntregasAsync(db, numint)
            };
        }
        catch (Exception error)
        {
            MyLogger.logger.Error(error, "PedidosEntregas: no se pudo armar el detalle de entrega del pedido {Numint}", numint);
            return new PedidoEntregasResponseDTO { Success = false, Error = CreateGenericError("No se pudo traer lo entregado del pedido.", error) };
        }
    }

    /// <summary>
    /// Los comprobantes cuyo pedido está entre los que el usuario puede ver, con el mismo criterio que los listados con "Solo lo mío".
    /// </summary>
    private static async Task<List<int>> VisiblesAsync(SabioDbContext.SabioDbContext db, Sesion sesion, List<int> ids)
    {
        IQueryable<SabioDbContext.MovnocontablesModel> query = db.Movnocontables.AsNoTracking().Where(m => ids.Contains(m.Numint));

        // An unknown user type matches nothing, so the request yields empty results rather than
        // every order. A salesperson sees an order if either the order or its customer account is
        // assigned to them.
        IQueryable<SabioDbContext.MovnocontablesModel> visibles = sesion.Tipo switch
        {
            TipoUsuario.Interno => query,
            TipoUsuario.Cliente => query.Where(m => m.Ctacte == sesion.Usuario),
            TipoUsuario.Vendedor => query
                .Join(db.Cuentas.AsNoTracking(), m => m.Ctacte, c => c.Numint, (m, c) => new { m, c })
                .Where(h => h.m.Vended == sesion.Usuario || h.c.Vended == sesion.Usuario)
                .Select(h => h.m),
            _ => query.Where(m => false)
        };

        return await visibles.Select(m => m.Numint).ToListAsync();
    }

    /// <summary>
    /// Marca, renglón por renglón del detalle, si el depósito del pedido tiene lo que falta — mismo criterio que la lista de "Preparar entrega": se comparte un solo stock entre los renglones del mismo artículo.
    /// </summary>
    private async Task MarcarStockDeFaltantesAsync(SabioDbContext.SabioDbContext db, string alias, int numint,
        List<PedidoRenglonEntregaDTO> lineas)
    {
        List<PedidoRenglonEntregaDTO> conFalta = lineas
            .Where(l => l.Falta > 0 && !string.IsNullOrEmpty(l.CodArt))
            .ToList();
        if (conFalta.Count == 0)
        {
            return;
        }

        // The order is already known to be visible, so FirstAsync expects it to exist. A deposit
        // of 0 or less queries physical stock across all deposits.
        var pedido = await db.Movnocontables
            .AsNoTracking()
            .Where(m => m.Numint == numint)
            .Select(m => new { m.Compro, m.Deposi })
            .FirstAsync();

        ComprobanteNoContableConfigDTO config =
            await _sistemaConfig.GetConfigComprobanteNoContableAsync(alias, pedido.Compro.Trim());
        // When this voucher type commits stock with a "-" sign, the order's own pending quantity
        // is already inside the committed figure. It is added back below so the order does not
        // compete with itself.
        bool devuelveComprometido = config.ComprometeStock && config.SignoCompromisoStock == "-";

        // Article codes are compared case-insensitively here, and the same comparer is kept on the
        // dictionary so the lookups below match.
        List<string> codigos = conFalta.Select(l => l.CodArt).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        Dictionary<string, decimal> fisico = await _stock.ObtenerStockFisicoConCacheAsync(
            db, codigos, pedido.Deposi > 0 ? [pedido.Deposi] : null, _cache);
        Dictionary<string, decimal> comprometido = await _stockReglas.ObtenerStockComprometidoConCacheAsync(
            db, codigos, pedido.Deposi, _cache);

        // Available stock per code is physical minus committed, plus what this order still owes
        // when it returns its own commitment. Example: physical 10, committed 6, this order owes 4
        // and returns its commitment, so available is 10 - 6 + 4 = 8.
        Dictionary<string, decimal> disponible = codigos.ToDictionary(
            c => c,
            c => fisico.GetValueOrDefault(c) - comprometido.GetValueOrDefault(c) +
                 (devuelveComprometido ? conFalta.Where(l => string.Equals(l.CodArt, c, StringComparison.OrdinalIgnoreCase)).Sum(l => l.Falta) : 0),
            StringComparer.OrdinalIgnoreCase);

        // Lines sharing an article draw from one pool in display order. With 8 available and two
        // lines owing 5 and 4, the first gets stock and leaves 3, so the second does not. A line
        // without stock takes nothing, so a later, smaller line can still be covered.
        foreach (PedidoRenglonEntregaDTO linea in conFalta)
        {
            linea.HayStock = disponible[linea.CodArt] >= linea.Falta;
            if (linea.HayStock == true)
            {
                disponible[linea.CodArt] -= linea.Falta;
            }
        }
    }

    /// <summary>
    /// Lo que ya se entregó de cada renglón y lo que queda.
    /// </summary>
    private static (decimal Entregado, decimal Falta) Partir(SaldoOrigenReglaHelper.SaldoRenglonNoContable renglon)
    {
        // The balance is clamped into [0, Cantidad], so a negative balance counts as fully
        // delivered and a balance above the ordered quantity never yields negative delivered.
        // Example: Cantidad 10, Saldo 3 gives delivered 7 and pending 3; Saldo -2 gives delivered
        // 10 and pending 0.
        decimal falta = Math.Clamp(renglon.Saldo, 0, renglon.Cantidad);
        return (renglon.Cantidad - falta, falta);
    }

    /// <summary>
    /// Las hojas de ruta (comprobantes no contables sin anular) cuyos renglones salieron de los del pedido (su CTRCOM los apunta), con lo que entregó cada una.
    /// </summary>
    private static async Task<List<PedidoEntregaDTO>> EntregasAsync(SabioDbContext.SabioDbContext db, int numint)
    {
        IQueryable<int> lineas = db.Detmovnoconart.AsNoTracking().Where(d => d.Numero == numint).Select(d => d.Numint);
        var entregas = await (
            from d in db.Detmovnoconart.AsNoTracking()
            join m in db.Movnocontables.AsNoTracking() on d.Numero equals m.Numint
            where lineas.Contains(d.Ctrcom) && d.Ctrcom != d.Numint && m.Fecanu == null
            group d by new { m.Numint, m.Fecha, m.Compro, m.Nrocom } into g
            select new { g.Key.Fecha, g.Key.Compro, g.Key.Nrocom, Unidades = g.Sum(x => x.Cantid ?? 0) }
        ).ToListAsync();

        return entregas
            .OrderBy(e => e.Fecha)
            .Select(e => new PedidoEntregaDTO
            {
                Fecha = e.Fecha ?? DateTime.MinValue,
                Unidades = e.Unidades,
                Compro = (e.Compro ?? string.Empty).Trim(),
                Nrocom = (e.Nrocom ?? string.Empty).Trim()
            })
            .ToList();
    }

    private static PedidoEntregaResumenDTO Resumir(int numint, IEnumerable<SaldoOrigenReglaHelper.SaldoRenglonNoContable> renglones)
    {
        var resumen = new PedidoEntregaResumenDTO { Numint = numint };
        // Only positive-quantity lines count, matching the detail rows. ArticulosConFalta counts
        // lines still pending, not distinct articles.
        foreach (SaldoOrigenReglaHelper.SaldoRenglonNoContable renglon in renglones.Where(r => r.Cantidad > 0))
        {
            var (entregado, falta) = Partir(renglon);
            resumen.Pedido += renglon.Cantidad;
            resumen.Entregado += entregado;
            resumen.Falta += falta;
            if (falta > 0)
            {
                resumen.ArticulosConFalta++;
            }
        }
        return resumen;
    }

    private Sesion? LeerSesion()
    {
        var claims = _http.HttpContext?.User?.Claims.ToList();

        // The alias is lowercased before it picks the database, so claim case does not change the
        // target context.
        string? alias = claims?.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
        if (string.IsNullOrEmpty(alias) ||
            !int.TryParse(claims?.FirstOrDefault(c => c.Type == "TipoUsuario")?.Value, out int tipo))
        {
            return null;
        }

        // A missing or non-numeric UserId leaves usuario at 0, which then matches only orders or
        // accounts whose owner value is 0.
        int.TryParse(claims?.FirstOrDefault(c => c.Type == "UserId")?.Value, out int usuario);
        return new Sesion(alias, (TipoUsuario)tipo, usuario);
    }

    private sealed record Sesion(string Alias, TipoUsuario Tipo, int Usuario);
}
