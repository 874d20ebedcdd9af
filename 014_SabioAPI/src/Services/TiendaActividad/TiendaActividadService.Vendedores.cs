using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Extensions;
using SabioAPI.Interfaces;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.TiendaActividad;
using SabioDbContext;

namespace SabioAPI.Services.TiendaActividad;

public sealed partial class TiendaActividadService : ServiceErrorBase, ITiendaActividadService
{
    #region VENDEDORES DE LA TIENDA

    /// <summary>
    /// Los vendedores que pasaron por la tienda en el período: sus propias visitas, las cuentas que tocaron,
    /// lo que pidieron y, aparte, lo que pidieron los clientes que los tienen como vendedor.
    /// </summary>
    /// <remarks>
    /// El desglose separa lo que pidió el vendedor (<c>Pedidos</c>/<c>Importe</c>) de lo que pidieron sus
    /// clientes (<c>PedidosClientes</c>/<c>ImporteClientes</c>).
    /// </remarks>
    /// <param name="db">El contexto de la base de la empresa.</param>
    /// <param name="visitas">Las visitas del período.</param>
    /// <param name="eventos">Los eventos del período.</param>
    /// <param name="ct">Cancelación.</param>
    /// <returns>Una fila por vendedor de las visitas; nunca <see langword="null"/>.</returns>
    private static async Task<List<TiendaVendedorFilaDTO>> VendedoresDeAsync(SabioDbContext.SabioDbContext db, List<B2b_SesionesModel> visitas,
        List<Ev> eventos, CancellationToken ct)
    {
        // Por vendedor, sus propias visitas y las de los clientes que lo tienen como vendedor.
        var propias = visitas.Where(v => v.Tipusu == 2 && v.Usuari.HasValue)
            .GroupBy(v => (short)v.Usuari!.Value).ToDictionary(g => g.Key, g => g.ToList());
        // Vended > 0 drops client visits with no seller (null) or seller 0, so their orders are
        // not credited to anyone.
        var deClientes = visitas.Where(v => v.Tipusu == 1 && v.Vended > 0)
            .GroupBy(v => v.Vended!.Value).ToDictionary(g => g.Key, g => g.ToList());
        // A seller who appears only through their clients' visits still gets a row, with zero own
        // visits, no average minutes and a null last visit.
        var ids = propias.Keys.Concat(deClientes.Keys).Distinct().ToList();
        // With no sellers, return early and skip the name lookup.
        if (ids.Count == 0) return new();

        // Any seller without a name falls back to "Vendedor {id}" below.
        var nombres = await TiendaActividadTextos.VendedoresAsync(db, ids.Select(i => (short?)i), ct);

        // ToDictionary throws if two visits share the same Numero, so Numero must be unique among
        // the period's visits.
        var visitaDe = visitas.ToDictionary(v => v.Numero);
        // Cuentas tocadas por vendedor, contando cada una una vez: una misma cuenta puede tener dos visitas
        // con el mismo vendedor si entró de nuevo en otro momento.
        var cuentasPorVendedor = eventos.Where(e => e.Cuenta != null && e.Sesion != null
                && visitaDe.TryGetValue(e.Sesion.Value, out var visita) && visita.Tipusu == 2
                && visita.Usuari != null)
            .GroupBy(e => (short)visitaDe[e.Sesion!.Value].Usuari!.Value)
            .ToDictionary(g => g.Key, g => g.Select(e => e.Cuenta!.Value).ToHashSet());

        // EnLaTienda treats a seller as still present if any own visit had activity in the last 30
        // minutes. This uses local time, so Ultimo must be stored in local time too.
        var limite = DateTime.Now.AddMinutes(-30);
        return ids.Select(id =>
        {
            var propio = propias.GetValueOrDefault(id) ?? [];
            var deCli = deClientes.GetValueOrDefault(id) ?? [];
            var cuentas = cuentasPorVendedor.GetValueOrDefault(id) ?? [];
            // Also counts the accounts the seller entered through their own visits, even with no
            // events. This adds into the set stored in cuentasPorVendedor, which is fine here
            // because each seller's set is read only once.
            foreach (var v in propio.Where(v => v.Ctacte != null)) cuentas.Add(v.Ctacte!.Value);
            return new TiendaVendedorFilaDTO
            {
                Vendedor = id,
                Nombre = nombres.GetValueOrDefault(id) ?? $"Vendedor {id}",
                Visitas = propio.Count,
                Cuentas = cuentas.Count,
                Pedidos = propio.Sum(v => v.Pedidos),
                Importe = propio.Sum(v => v.Total),
                PedidosClientes = deCli.Sum(v => v.Pedidos),
                ImporteClientes = deCli.Sum(v => v.Total),
                MinutosPromedio = propio.Count == 0 ? 0 : Math.Round((decimal)propio.Average(v => (v.Ultimo - v.Inicio).TotalMinutes), 1),
                UltimaVisita = propio.Count == 0 ? null : propio.Max(v => v.Ultimo),
                EnLaTienda = propio.Any(v => v.Ultimo >= limite)
            };
        }).ToList();
    }

    #endregion

    #region POR VENDEDOR

    /// <summary>
    /// <see cref="ITiendaActividadService.VendedoresAsync"/>: los vendedores del período, ordenados por lo
    /// vendido entre ellos y sus clientes, y la serie por día.
    /// </summary>
    public Task<TiendaVendedoresDTO?> VendedoresAsync(DateTime? desde, DateTime? hasta,
        TiendaFiltrosDTO? filtros = null, CancellationToken ct = default) => ConBaseAsync(async (db, _) =>
    {
        // Must run before the queries. AplicarAsync and the seller filter read the _alcance that
        // it fills.
        await FiltrarAsync(db, filtros, ct);
        var p = Rango(desde, hasta);
        var (visitas, eventos) = await AplicarAsync(db, await VisitasDelPeriodoAsync(db, p, ct),
            await EventosDelPeriodoAsync(db, p, ConArticulos(new[] { "PEDIDO", "AGREGA", "CLIENTE" }), ct), ct);

        // An empty selection keeps every seller. Ordering is by total sold, own plus clients', so
        // a seller with only client orders can rank first.
        var elegidos = _alcance.Filtros.Vendedores;
        return new TiendaVendedoresDTO
        {
            Vendedores = (await VendedoresDeAsync(db, visitas, eventos, ct))
                .Where(v => elegidos.Count == 0 || elegidos.Contains(v.Vendedor)).OrderByDescending(v => v.Importe + v.ImporteClientes).ToList(),
            Dias = Dias(p, visitas, eventos)
        };
    }, "los vendedores en la tienda");

    #endregion

    public TiendaActividadService(IHttpContextAccessor http, ISabioDbContextFactory dbFactory, TiendaActividadAjustes ajustes,
        ITiendaActividadRegistro registro, ISistemaConfigService sistemaConfig,
        IComprobantesNoContablesService comprobantesNoContables, IFenriTecSender mail)
    {
        _httpContextAccessor = http;
        _dbFactory = dbFactory;
        _ajustes = ajustes;
        _registro = registro;
        _sistemaConfig = sistemaConfig;
        _comprobantesNoContables = comprobantesNoContables;
        _mailSender = mail;
        _alcance = new Alcance();
    }

    /// <summary>El alias del usuario de la solicitud, en minúsculas; vacío si no hay.</summary>
    private string Alias => _httpContextAccessor.HttpContext?.User.GetAlias()?.Trim().ToLowerInvariant() ?? string.Empty;

    /// <summary>
    /// El período pedido, por días enteros: hasta hoy y los 30 días anteriores si no se dice; invertido si vino
    /// al revés, y acotado a <see cref="MaxDias"/> días.
    /// </summary>
    private static Periodo Rango(DateTime? desde, DateTime? hasta)
    {
        // With both dates null, fin is today and inicio is today minus 29, which gives 30 whole
        // days including today.
        var fin = (hasta ?? DateTime.Today).Date;
        var inicio = (desde ?? fin.AddDays(-29)).Date;
        // A reversed range is swapped rather than rejected.
        if (inicio > fin) (inicio, fin) = (fin, inicio);
        // The difference in days excludes the first day, so with MaxDias days inicio becomes fin
        // minus (MaxDias - 1). That keeps exactly MaxDias days inclusive.
        if ((fin - inicio).Days >= MaxDias) inicio = fin.AddDays(-(MaxDias - 1));
        return new Periodo(inicio, fin);
    }

    /// <summary>Las visitas que empezaron dentro del período.</summary>
    private static Task<List<B2b_SesionesModel>> VisitasDelPeriodoAsync(SabioDbContext.SabioDbContext db, Periodo p, CancellationToken ct) =>
        db.B2b_Sesiones.AsNoTracking().Where(s => s.Inicio >= p.Desde && s.Inicio < p.Fin).ToListAsync(ct);

    /// <summary>Los eventos de esos tipos pasados dentro del período; con <paramref name="cuenta"/>, solo los de esa cuenta.</summary>
    private static async Task<List<Ev>> EventosDelPeriodoAsync(SabioDbContext.SabioDbContext db, Periodo p, string[] tipos,
        CancellationToken ct, int? cuenta = null)
    {
        var q = db.B2b_Eventos.AsNoTracking().Where(e => e.Fecha >= p.Desde && e.Fecha < p.Fin && tipos.Contains(e.Tipo));
        if (cuenta is not null) q = q.Where(e => e.Ctacte == cuenta);
        return (await q.ToListAsync(ct)).Select(e => new Ev(e.Numero, e.Sesion, e.Fecha, e.Tipo.Trim(), e.Ctacte, e.Codart?.Trim(),
            e.Cantid, e.Import, e.Numint, e.Texto, e.Result, e.Datos)).ToList();
    }

    /// <summary>
    /// Los renglones de artículo de esos pedidos (DETMOVNOCONART por MOVNOCONTABLES.NUMINT): la
    /// cantidad y el importe, precio por cantidad menos su bonificación.
    /// </summary>
    private static async Task<List<Renglon>> RenglonesAsync(SabioDbContext.SabioDbContext db, IEnumerable<int?> numints, CancellationToken ct)
    {
        var pedidos = numints.Where(n => n is > 0).Select(n => n!.Value).Distinct().ToList();
        var renglones = new List<Renglon>();
        foreach (var tramo in pedidos.Chunk(Tramo))
            renglones.AddRange((await db.Detmovnoconart.AsNoTracking().Where(d => tramo.Contains(d.Numero))
                    .Select(d => new { d.Numero, d.Codart, d.Cantid, d.Preuni, d.Descue }).ToListAsync(ct))
                .Select(d => new Renglon(d.Numero, (d.Codart ?? "").Trim(), d.Cantid ?? 0,
                    Math.Round((d.Cantid ?? 0) * (d.Preuni ?? 0) * (1 - (d.Descue ?? 0) / 100m), 2))));
        return renglones;
    }

    /// <summary>
    /// Abre la base de la empresa del usuario y arma la respuesta con <paramref name="consulta"/>. Sin usuario
    /// devuelve no autorizado; si la base todavía no tiene las tablas del registro lo dice, y cualquier otro
    /// error se anota y se devuelve como error genérico.
    /// </summary>
    private async Task<T> ConBaseAsync<T>(Func<SabioDbContext.SabioDbContext, string, Task<T>> consulta, string que)
        where T : ResponseModelDTO, new()
    {
        var alias = Alias;
        // An empty alias is always unauthorized, and no database is opened for it.
        if (alias.Length == 0)
            return new T { Success = false, Error = CreateUnauthorizedError(null) };

        try
        {
            using var db = _dbFactory.CreateDbContext(alias);
            var resultado = await consulta(db, alias);
            // Success is derived only from Error, so the query reports a failure by setting Error
            // and nothing else.
            resultado.Success = resultado.Error is null;
            return resultado;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so it is not logged or turned into a 500 by the catches
            // below.
            throw;
        }
        catch (Exception e) when (e.ToString().Contains("Table unknown", StringComparison.OrdinalIgnoreCase)
            || e.ToString().Contains("42P01", StringComparison.Ordinal))
        {
            // "42P01" is the PostgreSQL undefined_table SQLSTATE. Both texts are matched against
            // the whole exception string, inner exceptions included, so a missing log table gives
            // a 400 instead of a logged error.
            return new T
            {
                Success = false,
                Error = CreateErrorModel("La base de la empresa todavía no tiene las tablas del registro de la tienda (B2B_SESIONES y B2B_EVENTOS).", 400)
            };
        }
        catch (Exception e)
        {
            // Only unexpected errors reach the log.
            MyLogger.logger.Error(e, "Tienda: error al armar {Que} ({Alias})", que, alias);
            return new T { Success = false, Error = CreateGenericError("No se pudo armar " + que + ".", e, 500) };
        }
    }

    #region KPIs Y NÚMEROS

    /// <summary>
    /// Los números de un conjunto de visitas y eventos: visitas, cuentas, pedidos, importe, conversión, ticket y
    /// minutos promedio, búsquedas, carritos sin pedido e ingresos fallidos.
    /// </summary>
    private static TiendaKpisDTO Kpis(List<B2b_SesionesModel> visitas, List<Ev> eventos)
    {
        var pedidos = eventos.Where(e => e.Tipo == "PEDIDO").ToList();
        // An order event with no amount counts as 0 in the total and the average ticket, but it
        // still counts as an order.
        var importe = pedidos.Sum(e => e.Importe ?? 0);
        // Conversion counts visits with at least one order, not orders. For example, 3 of 8 visits
        // with orders gives 37.5, however many orders those visits placed.
        var conPedido = visitas.Count(v => v.Pedidos > 0);
        return new TiendaKpisDTO
        {
            Visitas = visitas.Count,
            Cuentas = visitas.Where(v => v.Ctacte.HasValue).Select(v => v.Ctacte).Distinct().Count(),
            Pedidos = pedidos.Count,
            Importe = importe,
            Conversion = visitas.Count == 0 ? 0 : Math.Round(100m * conPedido / visitas.Count, 1),
            TicketPromedio = pedidos.Count == 0 ? 0 : Math.Round(importe / pedidos.Count, 2),
            MinutosPromedio = visitas.Count == 0 ? 0 : Math.Round((decimal)visitas.Average(v => (v.Ultimo - v.Inicio).TotalMinutes), 1),
            Busquedas = eventos.Count(e => e.Tipo == "BUSQUEDA"),
            BusquedasSinResultado = eventos.Count(e => e.Tipo == "BUSQUEDA" && (e.Resultado ?? 0) == 0),
            CarritosSinPedido = visitas.Count(v => v.Agrega > 0 && v.Pedidos == 0),
            IngresosFallidos = eventos.Count(e => e.Tipo == "FALLIDO")
        };
    }

    #endregion
}
