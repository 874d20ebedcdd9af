/*
 * Reads and saves the livestock-purchase step of one operating week, in the company database
 * picked by the alias of the current request. ObtenerAsync resolves the week, recalculates demand
 * from orders when the week is in state "A", and returns one row per plan with a suggested animal
 * count and column totals. GuardarAsync does the same resolution and recalculation, writes
 * purchased animals, dates and notes into the week's plans, saves and reloads them, then projects
 * each plan's remnant into the Production order and asks the stock service to recalculate. Both
 * methods log any exception and return a failed response instead of throwing.
 */
using SabioAPI.Interfaces;
using QuataTia.DTOs.Faenas;
using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Planificacion;
using SabioDbContext;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.Faenas;

/// <summary>
/// Servicio de la semana T-1: compra de hacienda. Cada planificación (toma) de la semana
/// trae las medias pedidas (recalculadas desde los pedidos mientras la semana está activa) y
/// el animal se carga manual. El remanente de cada faena va a Producción.
/// </summary>
public class FaenasHaciendaService : FaenasServiceBase, IFaenasHaciendaService
{
    /// <summary>
    /// Builds a context for a company alias; each public method creates its own and disposes it on
    /// exit.
    /// </summary>
    private readonly ISabioDbContextFactory _sabioDbContextFactory;
    private readonly IFaenasSemanasService _semanasService;
    private readonly IFaenasPedidosService _pedidosService;
    private readonly IFaenasStockService _stockService;
    private readonly IPkSequenceService _pkSequenceService;

    public FaenasHaciendaService(
        IHttpContextAccessor httpContextAccessor,
        ISabioDbContextFactory sabioDbContextFactory,
        IFaenasSemanasService semanasService,
        IFaenasPedidosService pedidosService,
        IFaenasStockService stockService,
        IPkSequenceService pkSequenceService)
        : base(httpContextAccessor)
    {
        _sabioDbContextFactory = sabioDbContextFactory;
        _semanasService = semanasService;
        _pedidosService = pedidosService;
        _stockService = stockService;
        _pkSequenceService = pkSequenceService;
    }

    public async Task<HaciendaResponseDTO> ObtenerAsync(int semana)
    {
        HaciendaResponseDTO response = new HaciendaResponseDTO();

        // Without an alias the method returns unauthorized before any database work.
        string? alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            return FallarUnauthorized(response, "Alias de empresa no disponible.");
        }

        try
        {
            using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

            short usuario = GetUsuario();
            Fae_SemanasModel? semanaModel = await _semanasService.ResolverAsync(db, semana, usuario);
            if (semanaModel is null)
            {
                return FallarNotFound(response, "No se encontró la semana operativa.");
            }

            // Only a week in state "A" has its requested halves recomputed from orders. Otherwise
            // the stored Medped values are shown unchanged. This runs before the plans are read,
            // so the rows are built after the recalculation.
            if (semanaModel.Estado == "A")
            {
                await _pedidosService.RecalcularDemandaAsync(db, semanaModel.Numero);
            }

            List<Fae_Plan_FaenaModel> planes = await _semanasService.ObtenerPlanesAsync(db, semanaModel);

            response.Semana = _semanasService.Mapear(semanaModel);
            // True only when no plan has a real slaughter (Faena null or 0). An empty plan list
            // also gives true.
            response.Editable = planes.All(p => p.Faena.GetValueOrDefault() == 0);
            // AnimalesSugeridos is derived from Medped through Sugerido. For example, 7 requested
            // halves suggest 4 animals.
            response.Filas = planes
                .Select(p => new HaciendaFilaDTO
                {
                    PlanFaena = p.Numero,
                    DiaFaena = p.Diafae,
                    NombreDiaFaena = FaenasEtiquetas.Dia(p.Diafae),
                    FechaFaena = p.Fecfae,
                    FechaJaula = p.Fecjau,
                    MediasPedidas = p.Medped,
                    AnimalesSugeridos = Sugerido(p.Medped),
                    AnimalesComprar = p.Anicom,
                    MediasResultantes = p.Medres,
                    RemanenteProduccion = p.Rempro,
                    FaenaReal = p.Faena.GetValueOrDefault(),
                    Obsolmedornes = p.Observ
                })
                .ToList();

            // Totals are summed from the built rows, so an empty week reports 0 in every total.
            response.TotalMediasPedidas = response.Filas.Sum(f => f.MediasPedidas);
            response.TotalAnimales = response.Filas.Sum(f => f.AnimalesComprar);
            response.TotalMediasResultantes = response.Filas.Sum(f => f.MediasResultantes);
            response.TotalRemanenteProduccion = response.Filas.Sum(f => f.RemanenteProduccion);

            return response;
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Error(ex, $"Error en {nameof(FaenasHaciendaService)}.{nameof(ObtenerAsync)}");
            return FallarPorExcepcion(response, ex, "No se pudo obtener la compra de hacienda de la semana.");
        }
    }

    public async Task<FaenaAccionResponseDTO> GuardarAsync(HaciendaGuardarRequestDTO request)
    {
        FaenaAccionResponseDTO response = new FaenaAccionResponseDTO();

        string? alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            return FallarUnauthorized(response, "Alias de empresa no disponible.");
        }

        try
        {
            using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

            short usuario = GetUsuario();
            Fae_SemanasModel? semana = await _semanasService.ResolverAsync(db, request.Semana, usuario);
            if (semana is null)
            {
                return FallarNotFound(response, "No se encontró la semana operativa.");
            }

            if (semana.Estado == "A")
            {
                await _pedidosService.RecalcularDemandaAsync(db, semana.Numero);
            }

            // Loads every plan of the week as tracked entities, so the edits below are persisted
            // by the save that follows.
            List<Fae_Plan_FaenaModel> planes = await db.Fae_Plan_Faena
                .Where(p => p.Semana == semana.Numero)
                .ToListAsync();

            // Rows are checked one at a time. The first invalid row returns before
            // SaveChangesAsync, so no change from this request is saved. If a plan appears twice,
            // the later row's values win.
            foreach (HaciendaFilaGuardarDTO fila in request.Filas)
            {
                Fae_Plan_FaenaModel? plan = planes.FirstOrDefault(p => p.Numero == fila.PlanFaena);
                if (plan is null)
                {
                    return FallarParametro(response, "Una de las faenas no pertenece a la semana.");
                }

                // A plan that already has a real slaughter number is locked for purchase changes.
                if (plan.Faena.GetValueOrDefault() != 0)
                {
                    return FallarParametro(response, $"Faena {FaenasEtiquetas.Dia(plan.Diafae)}: ya se ejecutó, no se puede cambiar la compra.");
                }

                // Zero is accepted; only negative counts are rejected.
                if (fila.AnimalesComprar < 0)
                {
                    return FallarParametro(response, $"Faena {FaenasEtiquetas.Dia(plan.Diafae)}: los animales a comprar no pueden ser negativos.");
                }

                // The animal count is always overwritten. Dates and notes change only when sent,
                // so null keeps the stored value, while an empty note clears it.
                plan.Anicom = fila.AnimalesComprar;
                if (fila.FechaFaena.HasValue)
                {
                    plan.Fecfae = fila.FechaFaena;
                }

                if (fila.FechaJaula.HasValue)
                {
                    plan.Fecjau = fila.FechaJaula;
                }

                if (fila.Obsolmedornes is not null)
                {
                    plan.Observ = fila.Obsolmedornes;
                }
            }

            await db.SaveChangesAsync();

            // VolcarRemanenteAProduccionAsync reads Rempro from these reloaded entities, so
            // reloading must happen before that call.
            foreach (Fae_Plan_FaenaModel plan in planes)
            {
                // Se recargan los planes para leer los valores que dejó la base al grabar.
                await db.Entry(plan).ReloadAsync();
            }

            // Warnings do not fail the save; they are returned alongside the success message.
            List<string> advertencias = await VolcarRemanenteAProduccionAsync(db, planes, usuario);
            response.Advertencias = advertencias;

            // El remanente nuevo de Producción ya está grabado: la carga queda a cargo del recalculo.
            await _stockService.RecalcularAsync(db, semana, usuario);

            response.Numero = semana.Numero;
            response.Mensaje = "Compra de hacienda confirmada.";

            return response;
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Error(ex, $"Error en {nameof(FaenasHaciendaService)}.{nameof(GuardarAsync)}");
            return FallarPorExcepcion(response, ex, "No se pudo confirmar la compra de hacienda.");
        }
    }

    /// <summary>
    /// Un animal por cada dos medias, redondeando hacia arriba.
    /// </summary>
    private static int Sugerido(int mediasPedidas)
    {
        // Decimal division keeps the half before rounding up: 7 becomes 3.5 and then 4, and 8
        // gives 4. With int division, 7/2 would truncate to 3.
        return (int)Math.Ceiling(mediasPedidas / 2m);
    }

    /// <summary>
    /// El remanente de cada faena va a Producción. Se proyecta en el
    /// pedido de Producción del plan.
    /// </summary>
    private async Task<List<string>> VolcarRemanenteAProduccionAsync(
        SabioDbContext.SabioDbContext db,
        List<Fae_Plan_FaenaModel> planes,
        short usuario)
    {
        List<string> advertencias = new List<string>();

        // The Production depot is the Deposi of the first active virtual branch. With no match,
        // FirstOrDefaultAsync yields 0, which is treated as not configured.
        short produccion = await db.Fae_Suc_Param.AsNoTracking()
            .Where(s => s.Esvirt == "S" && s.Activo == "S")
            .Select(s => s.Deposi)
            .FirstOrDefaultAsync();

        // Returns before any order is written. The plans saved by the caller are left as they are.
        if (produccion == 0)
        {
            advertencias.Add("No hay una sucursal virtual de Producción configurada: el remanente no se asignó.");
            return advertencias;
        }

        List<int> planIds = planes.Select(p => p.Numero).ToList();
        // One query fetches the existing Production orders of all the week's plans, filtered by
        // the Production depot.
        List<Fae_PedidosModel> pedidos = await db.Fae_Pedidos
            .Where(p => planIds.Contains(p.Planfa) && p.Deposi == produccion)
            .ToListAsync();

        foreach (Fae_Plan_FaenaModel plan in planes)
        {
            // Only the first matching order for each plan is considered.
            Fae_PedidosModel? pedido = pedidos.FirstOrDefault(p => p.Planfa == plan.Numero);

            // Proman "S" marks an order edited by hand. Such an order is reported and left
            // untouched, even if the remnant changed or is zero.
            if (pedido is not null && pedido.Proman == "S")
            {
                advertencias.Add($"Faena {FaenasEtiquetas.Dia(plan.Diafae)}: el cuarteado de Producción está editado a mano y no se tocó.");
                continue;
            }

            // A zero remnant leaves no Production order: an existing one is deleted and none is
            // created.
            if (plan.Rempro == 0)
            {
                if (pedido is not null)
                {
                    db.Fae_Pedidos.Remove(pedido);
                }

                continue;
            }

            // New orders take their number from the sequence service and are marked Proman "N", so
            // later runs may overwrite them.
            if (pedido is null)
            {
                pedido = new Fae_PedidosModel
                {
                    Numero = await _pkSequenceService.GetNextAsync<Fae_PedidosModel>(db),
                    Planfa = plan.Numero,
                    Deposi = produccion,
                    Proman = "N",
                    Esvirt = "S",
                    Usucar = usuario,
                    Feccar = DateTime.Now
                };

                db.Fae_Pedidos.Add(pedido);
            }
            else
            {
                // Existing orders keep their creation data; only the modification user and time
                // are updated.
                pedido.Usumod = usuario;
                pedido.Fecmod = DateTime.Now;
            }

            // Toda la proyección es para Producción, como cuarteado.
            pedido.Medent = 0;
            // The whole remnant goes into Cuarte and every other cut is zeroed. A remnant of 6
            // gives Cuarte 6 and 0 in the rest.
            pedido.Cuarte = plan.Rempro;
            pedido.Costil = 0;
            pedido.Pulpas = 0;
            pedido.Carech = 0;
            pedido.Caresh = 0;
        }

        // A single save persists all inserts, updates and deletes. This happens before
        // GuardarAsync asks the stock service to recalculate.
        await db.SaveChangesAsync();

        return advertencias;
    }
}
