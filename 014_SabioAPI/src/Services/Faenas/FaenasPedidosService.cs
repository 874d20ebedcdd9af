/*
 * Loads and saves a branch's weekly order for the faena plans of one week, together with its
 * weekly stock lines. ObtenerAsync resolves the company alias, the user context, the branch and
 * the week. It then reads the plans, this branch's order rows and a delivery-day matrix, and turns
 * them into per-plan quantities, stock lines and a summary grouped by delivery day. GuardarAsync
 * checks that the week is open and validates the request. It then adds, edits or removes order and
 * stock rows, saves, recalculates each plan's ordered total and the week's stock, and collects
 * negative-balance warnings. Each public flow opens one context from the alias and hands that same
 * context to every helper it calls.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Faenas;
using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Planificacion;
using SabioDbContext;

namespace SabioAPI.Services.Faenas;

/// <summary>
/// Mi pedido semanal.
/// </summary>
public class FaenasPedidosService : FaenasServiceBase, IFaenasPedidosService
{
    /// <summary>
    /// Each public flow asks this factory for a fresh context built from the company alias and
    /// disposes it at the end; helpers receive that same context, so their tracked changes are
    /// saved together.
    /// </summary>
    private readonly ISabioDbContextFactory _dbContextFactory;
    private readonly IFaenasContextoService _contextoService;
    private readonly IFaenasSemanasService _semanasService;
    private readonly IFaenasDiasEntregaService _diasEntregaService;
    private readonly IFaenasStockService _stockService;
    private readonly SabioAPI.Interfaces.IPkSequenceService _pkSequenceService;

    /// <summary>
    /// Six presentation codes, matched to the six quantity fields by CantidadDe; their order sets
    /// the order of each faena's DiasEntrega list and of the detail lines inside a summary box. A
    /// code added here also needs a case in CantidadDe, or its quantity reads as 0 and the summary
    /// skips it.
    /// </summary>
    private static readonly string[] Presentaciones = new string[] { "M", "Q", "C", "P", "H", "S" };

    /// <summary>
    /// Constructor del servicio de Mi pedido semanal.
    /// </summary>
    public FaenasPedidosService(IHttpContextAccessor httpContextAccessor,
                                ISabioDbContextFactory sabioDbContextFactory,
                                IFaenasContextoService contextoService,
                                IFaenasSemanasService semanasService,
                                IFaenasDiasEntregaService diasEntregaService,
                                IFaenasStockService stockService,
                                SabioAPI.Interfaces.IPkSequenceService pkSequenceService)
        : base(httpContextAccessor)
    {
        _dbContextFactory = sabioDbContextFactory;
        _contextoService = contextoService;
        _semanasService = semanasService;
        _diasEntregaService = diasEntregaService;
        _stockService = stockService;
        _pkSequenceService = pkSequenceService;
    }

    /// <summary>
    /// Obtiene el pedido de la semana, de la sucursal activa.
    /// </summary>
    public async Task<MiPedidoResponseDTO> ObtenerAsync(MiPedidoFiltrosDTO filtros)
    {
        MiPedidoResponseDTO response = new MiPedidoResponseDTO();

        // An empty or missing alias stops the call before any context is created, since the
        // context factory is built from it.
        string? alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            return FallarUnauthorized(response, "Alias de empresa no disponible.");
        }

        try
        {
            // The user context is read first and its failure is passed through unchanged; its
            // branch list and PuedeElegirSucursal are copied into the response later.
            FaenaContextoUsuarioDTO contexto = await _contextoService.ObtenerContextoAsync();

            if (!contexto.Success)
            {
                response.Success = false;
                response.Error = contexto.Error;
                return response;
            }

            // A null result means the user may not see the requested depot, and it is reported as
            // unauthorized rather than as not found.
            short? deposito = await _contextoService.ResolverSucursalAsync(filtros.Deposito);
            if (deposito is null)
            {
                return FallarUnauthorized(response,
                                          "No tenés permiso para ver el pedido de esa sucursal.");
            }

            using (SabioDbContext.SabioDbContext db = _dbContextFactory.CreateDbContext(alias))
            {
                short usuario = GetUsuario();

                // The week is resolved from the filter and the user; a null week ends the call
                // with not found before any plan or order is read.
                SabioDbContext.Fae_SemanasModel? semana = await _semanasService.ResolverAsync(db, filtros.Semana, usuario);
                if (semana is null)
                {
                    return FallarNotFound(response, "No se encontró la semana operativa.");
                }

                List<SabioDbContext.Fae_Plan_FaenaModel> planes = await _semanasService.ObtenerPlanesAsync(db, semana);

                // The matrix is loaded once and reused for every plan, every presentation and the
                // summary built by ArmarEntregas.
                List<FaenaDiaEntregaDTO> matriz = await _diasEntregaService.ObtenerMatrizAsync(db);

                response.Semana = _semanasService.Mapear(semana);
                response.PuedeElegirSucursal = contexto.PuedeElegirSucursal;
                response.SucursalesHabilitadas = contexto.SucursalesHabilitadas;
                // Sucursal stays null if the resolved depot is not among the enabled branches;
                // EsVirtual below then falls back to false.
                response.Sucursal = contexto.SucursalesHabilitadas.FirstOrDefault(s => s.Deposito == deposito);

                // Con la semana cerrada se puede consultar, pero no modificar.
                response.Editable = semana.Estado == "A";

                // Orders for all of the week's plans and this depot come from one query and are
                // matched to plans in memory, instead of one query per plan.
                List<int> planIds = planes.Select(p => p.Numero).ToList();

                List<SabioDbContext.Fae_PedidosModel> pedidos = await db.Fae_Pedidos
                    .AsNoTracking()
                    .Where(p => planIds.Contains(p.Planfa) && p.Deposi == deposito)
                    .ToListAsync();

                // One entry per plan even when the branch has no order for it: Pedido is then 0
                // and every quantity is 0, so the client always sees the whole week. If two order
                // rows shared a plan, only the first found would be shown.
                response.Faenas = planes.Select(plan =>
                {
                    SabioDbContext.Fae_PedidosModel? pedido = pedidos.FirstOrDefault(p => p.Planfa == plan.Numero);

                    return new MiPedidoFaenaDTO
                    {
                        PlanFaena = plan.Numero,
                        Pedido = pedido?.Numero ?? 0,
                        DiaFaena = plan.Diafae,
                        NombreDiaFaena = FaenasEtiquetas.Dia(plan.Diafae),
                        FechaFaena = plan.Fecfae,

                        MediasEnteras = pedido?.Medent ?? 0,
                        Cuarteado = pedido?.Cuarte ?? 0,
                        Costillar = pedido?.Costil ?? 0,
                        Pulpas = pedido?.Pulpas ?? 0,
                        CareConHueso = pedido?.Carech ?? 0,
                        CareSinHueso = pedido?.Caresh ?? 0,

                        SubtotalMedias = pedido?.Medtot ?? 0,
                        EsVirtual = response.Sucursal?.EsVirtual ?? false,

                        DiasEntrega = Presentaciones.Select(presentacion =>
                        {
                            // A plan day with no matrix row for a presentation still yields an
                            // entry, with day 0, SemanaSiguiente false and the label "-".
                            FaenaDiaEntregaDTO? fila = _diasEntregaService.Resolver(matriz,
                                                                                    plan.Diafae,
                                                                                    presentacion);
                            return new MiPedidoDiaPresentacionDTO
                            {
                                Presentacion = presentacion,
                                DiaEntrega = fila?.DiaEntrega ?? 0,
                                SemanaSiguiente = fila?.SemanaSiguiente ?? false,
                                Etiqueta = fila?.EtiquetaDiaEntrega ?? "-"
                            };
                        }).ToList()
                    };
                }).ToList();

                // Stock is built after the faenas because ArmarEntregas needs both lists; deposito
                // has a value here because of the earlier null check.
                response.Stock = await ArmarStockAsync(db, semana.Numero, deposito.Value);

                response.Entregas = ArmarEntregas(response.Faenas, response.Stock, matriz);

                return response;
            }
        }
        catch (Exception ex)
        {
            // Any exception, database failures included, is logged and returned as a failed
            // response instead of propagating to the caller.
            MyLogger.logger.Error(ex, "Error en FaenasPedidosService.ObtenerAsync");
            return FallarPorExcepcion(response, ex, "No se pudo obtener el pedido de la semana.");
        }
    }

    /// <summary>
    /// Guarda las faenas y el stock semanal, y recalcula la demanda y el stock.
    /// </summary>
    public async Task<FaenaAccionResponseDTO> GuardarAsync(MiPedidoGuardarRequestDTO request)
    {
        FaenaAccionResponseDTO response = new FaenaAccionResponseDTO();

        string? alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            return FallarUnauthorized(response, "Alias de empresa no disponible.");
        }

        try
        {
            // The permission check runs before the context is opened, so an unauthorized save
            // touches no data.
            short? deposito = await _contextoService.ResolverSucursalAsync(request.Deposito);
            if (deposito is null)
            {
                return FallarUnauthorized(response, "No tenés permiso para cargar el pedido de esa sucursal.");
            }

            using (SabioDbContext.SabioDbContext db = _dbContextFactory.CreateDbContext(alias))
            {
                short usuario = GetUsuario();

                SabioDbContext.Fae_SemanasModel? semana = await _semanasService.ResolverAsync(db, request.Semana, usuario);
                if (semana is null)
                {
                    return FallarNotFound(response, "No se encontró la semana operativa.");
                }

                // Only state "A" accepts changes, the same rule that sets Editable when reading;
                // any other state is rejected as a parameter error.
                if (semana.Estado != "A")
                {
                    return FallarParametro(response, "La semana está cerrada: no se pueden modificar los pedidos.");
                }

                // The virtual flag is read from the branch parameters, not from the request. With
                // no parameter row FirstOrDefaultAsync yields null, which is not "S", so the
                // branch counts as non-virtual and must order in threes.
                bool esVirtual = await db.Fae_Suc_Param
                    .AsNoTracking()
                    .Where(s => s.Deposi == deposito)
                    .Select(s => s.Esvirt)
                    .FirstOrDefaultAsync() == "S";

                List<SabioDbContext.Fae_Plan_FaenaModel> planes = await _semanasService.ObtenerPlanesAsync(db, semana);

                // Validation runs before any entity is added or removed, so a rejected request
                // leaves the context unchanged and nothing is saved.
                string? errorValidacion = Validar(request, planes, esVirtual);
                if (errorValidacion is not null)
                {
                    return FallarParametro(response, errorValidacion);
                }

                await GuardarFaenasAsync(db, request, planes, deposito.Value, esVirtual, usuario);

                await GuardarStockAsync(db, request, semana.Numero, deposito.Value, usuario);

                // One save commits both the faena and the stock changes. It must come before
                // RecalcularDemandaAsync, which reads Medtot with AsNoTracking and so sees only
                // what is already in the database.
                await db.SaveChangesAsync();

                await RecalcularDemandaAsync(db, semana.Numero);

                await _stockService.RecalcularAsync(db, semana, usuario);

                response.Mensaje = "Pedido guardado.";
                // Warnings never turn the response into a failure: the order stays saved and the
                // messages are only attached.
                response.Advertencias = await ArmarAdvertenciasAsync(db, semana.Numero, deposito.Value);

                return response;
            }
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en FaenasPedidosService.GuardarAsync");
            return FallarPorExcepcion(response, ex, "No se pudo guardar el pedido.");
        }
    }

    /// <summary>
    /// Agrupa el pedido por día de entrega y familia, con el total y el detalle de
    /// cada casillero. Contadores puros, sin BD.
    /// </summary>
    private static List<MiPedidoEntregaResumenDTO> ArmarEntregas(List<MiPedidoFaenaDTO> faenas,
                                                                 List<MiPedidoStockItemDTO> stock,
                                                                 List<FaenaDiaEntregaDTO> matriz)
    {
        // Boxes are keyed by delivery day, next-week flag and family, so the same weekday in the
        // current week and in the next week makes two separate boxes.
        Dictionary<(short Dia, bool Siguiente, string Familia), MiPedidoEntregaResumenDTO> resumen = new Dictionary<(short Dia, bool Siguiente, string Familia), MiPedidoEntregaResumenDTO>();

        // Returns the box already stored for the key, or creates one with its label and stores it,
        // so boxes exist only for keys that receive a quantity.
        MiPedidoEntregaResumenDTO Obtener(short dia, bool semanaSiguiente, string familia)
        {
            (short Dia, bool Siguiente, string Familia) clave = (dia, semanaSiguiente, familia);
            if (resumen.TryGetValue(clave, out MiPedidoEntregaResumenDTO? existente))
            {
                return existente;
            }

            MiPedidoEntregaResumenDTO nuevo = new MiPedidoEntregaResumenDTO
            {
                DiaEntrega = dia,
                SemanaSiguiente = semanaSiguiente,
                Etiqueta = semanaSiguiente
                    ? $"{FaenasEtiquetas.Dia(dia)} (sem. sig.)"
                    : FaenasEtiquetas.Dia(dia),
                Familia = familia
            };
            resumen[clave] = nuevo;
            return nuevo;
        }

        foreach (MiPedidoFaenaDTO faena in faenas)
        {
            foreach (string presentacion in Presentaciones)
            {
                // Zero quantities add nothing; a faena whose six quantities are all 0 produces no
                // box at all.
                int cantidad = CantidadDe(faena, presentacion);
                if (cantidad == 0)
                {
                    continue;
                }

                // The matrix row for this faena day and presentation gives the delivery day, week
                // flag and family; with no row the quantity is left out of the summary. Example:
                // Costillar 6 on a day whose row says day 2, current week, family X adds 6 to box
                // (2, false, X) plus one detail line.
                FaenaDiaEntregaDTO? fila = matriz.FirstOrDefault(m => m.DiaFaena == faena.DiaFaena
                                                                      && m.Presentacion == presentacion);
                if (fila is null)
                {
                    continue;
                }

                MiPedidoEntregaResumenDTO casillero = Obtener(fila.DiaEntrega,
                                                              fila.SemanaSiguiente,
                                                              fila.Familia);
                casillero.Total += cantidad;
                casillero.Detalle.Add($"{cantidad} {FaenasEtiquetas.Presentacion(presentacion)} "
                                      + $"(faena {FaenasEtiquetas.Dia(faena.DiaFaena)})");
            }
        }

        // El stock semanal entra en la familia J de su día de entrega, sin conversión.
        foreach (MiPedidoStockItemDTO item in stock.Where(s => s.Cantidad > 0))
        {
            // Stock always lands in a current-week box, so a faena row with the same delivery day
            // and family J adds to that same box.
            MiPedidoEntregaResumenDTO casillero = Obtener(item.DiaEntrega, false, "J");
            casillero.Total += item.Cantidad;
            casillero.Detalle.Add($"{item.Cantidad} {item.Descripcion}");
        }

        // Current-week boxes come first (false sorts before true), then the boxes are ordered by
        // delivery day and then by family code.
        return resumen.Values.OrderBy(r => r.SemanaSiguiente).ThenBy(r => r.DiaEntrega)
                                         .ThenBy(r => r.Familia).ToList();
    }

    /// <summary>
    /// Cantidad elegida de una presentación en una faena.
    /// </summary>
    private static int CantidadDe(MiPedidoFaenaDTO faena, string presentacion) => presentacion switch
    {
        "M" => faena.MediasEnteras,
        "Q" => faena.Cuarteado,
        "C" => faena.Costillar,
        "P" => faena.Pulpas,
        "H" => faena.CareConHueso,
        "S" => faena.CareSinHueso,
        _ => 0
    };

    /// <summary>
    /// Builds one line per catalogue article, ordered or not, merging this depot's saved quantity
    /// and delivery day with the week's balance for that article.
    /// </summary>
    private async Task<List<MiPedidoStockItemDTO>> ArmarStockAsync(SabioDbContext.SabioDbContext db,
                                                                   int semana,
                                                                   short deposito)
    {
        // El catálogo da la descripción y el orden de la lista.
        var catalogo = await db.Fae_Art_Grup
            .AsNoTracking()
            .Where(g => g.Elestockmat || g.Tipo == "SF" || g.Tipo == "CA" || g.Tipo == "PZ"
                        || g.Tipo == "BA")
            .OrderBy(g => g.Orden)
            .Select(g => new
            {
                g.Articu,
                g.Descripcion
            })
            .ToListAsync();

        // Lo cargado para ESTE depósito.
        List<SabioDbContext.Fae_Ped_StockModel> pedidos = await db.Fae_Ped_Stock
            .AsNoTracking()
            .Where(p => p.Semana == semana && p.Deposi == deposito)
            .ToListAsync();

        // El saldo por artículo vive en Fae_Stock_Sem (ya recalculado).
        Dictionary<string, int> saldos = await db.Fae_Stock_Sem
            .AsNoTracking()
            .Where(s => s.Semana == semana && s.Catcol == null)
            .ToDictionaryAsync(s => s.Articu, s => s.Saldo);

        // An article with no saved row for this depot gets Numero and Cantidad 0 and DiaEntrega 4.
        // An article without a balance row shows SaldoDisponible 0, and a null description falls
        // back to the article code.
        List<MiPedidoStockItemDTO> items = catalogo.Select(g =>
        {
            SabioDbContext.Fae_Ped_StockModel? pedido = pedidos.FirstOrDefault(p => p.Articu == g.Articu);

            return new MiPedidoStockItemDTO
            {
                Numero = pedido?.Numero ?? 0,
                Articulo = g.Articu,
                Descripcion = g.Descripcion ?? g.Articu,
                Cantidad = pedido?.Cantid ?? 0,
                DiaEntrega = pedido?.Diaent ?? 4,
                SaldoDisponible = saldos.GetValueOrDefault(g.Articu)
            };
        }).ToList();

        return items;
    }

    /// <summary>
    /// Artículos pedidos por el depósito que quedaron con saldo negativo en la semana.
    /// No bloquea nada: solo avisa.
    /// </summary>
    private static async Task<List<string>> ArmarAdvertenciasAsync(SabioDbContext.SabioDbContext db,
                                                                   int semana,
                                                                   short deposito)
    {
        // Only articles this depot ordered with a positive quantity can produce a warning.
        List<string> pedidos = await db.Fae_Ped_Stock
            .AsNoTracking()
            .Where(p => p.Semana == semana && p.Deposi == deposito && p.Cantid > 0)
            .Select(p => p.Articu)
            .ToListAsync();

        // With no such articles the balance query is skipped and an empty list is returned.
        if (pedidos.Count == 0)
        {
            return new List<string>();
        }

        // Only rows with a null Catcol and a negative balance are read, the same rows
        // ArmarStockAsync takes its balances from.
        var negativos = await db.Fae_Stock_Sem
            .AsNoTracking()
            .Where(s => s.Semana == semana && s.Catcol == null && s.Saldo < 0
                        && pedidos.Contains(s.Articu))
            .Select(s => new
            {
                s.Articu,
                s.Saldo
            })
            .ToListAsync();

        // Example: an ordered article whose balance came out at -3 yields one message carrying
        // that -3; a balance of 0 or more yields nothing.
        return negativos
            .Select(s => $"El artículo {s.Articu} quedó con saldo negativo ({s.Saldo}) en la semana.")
            .ToList();
    }

    /// <summary>
    /// Graba las faenas: alta, edición o baja según lo cargado (cero se da de baja).
    /// </summary>
    private async Task GuardarFaenasAsync(SabioDbContext.SabioDbContext db,
                                          MiPedidoGuardarRequestDTO request,
                                          List<SabioDbContext.Fae_Plan_FaenaModel> planes,
                                          short deposito,
                                          bool esVirtual,
                                          short usuario)
    {
        List<int> planIds = planes.Select(p => p.Numero).ToList();

        // Loaded with tracking, so edits and removals on these entities are written by the
        // SaveChangesAsync in GuardarAsync; rows of other depots or of plans outside the week are
        // not loaded.
        List<SabioDbContext.Fae_PedidosModel> existentes = await db.Fae_Pedidos
            .Where(p => planIds.Contains(p.Planfa) && p.Deposi == deposito)
            .ToListAsync();

        // Only plans present in the request are processed; an existing order for a plan the
        // request omits is kept unchanged.
        foreach (MiPedidoFaenaGuardarDTO faena in request.Faenas)
        {
            SabioDbContext.Fae_PedidosModel? pedido = existentes.FirstOrDefault(p => p.Planfa == faena.PlanFaena);

            bool todoEnCero = faena.MediasEnteras == 0
                              && faena.Cuarteado == 0
                              && faena.Costillar == 0
                              && faena.Pulpas == 0
                              && faena.CareConHueso == 0
                              && faena.CareSinHueso == 0;

            // All six quantities at 0 means no order: an existing row is removed and no row is
            // created.
            if (todoEnCero)
            {
                if (pedido is not null)
                {
                    db.Fae_Pedidos.Remove(pedido);
                }
                continue;
            }

            if (pedido is null)
            {
                // A new row takes its key from the sequence service and records its creator and
                // time; the quantities are set below for new and existing rows alike.
                pedido = new SabioDbContext.Fae_PedidosModel
                {
                    Numero = await _pkSequenceService.GetNextAsync<SabioDbContext.Fae_PedidosModel>(db),
                    Planfa = faena.PlanFaena,
                    Deposi = deposito,
                    Proman = "N",
                    Esvirt = esVirtual ? "S" : "N",
                    Usucar = usuario,
                    Feccar = DateTime.Now
                };
                db.Fae_Pedidos.Add(pedido);
                // Adding the row to the list lets a later request entry with the same PlanFaena
                // find and update this new row instead of adding a second one.
                existentes.Add(pedido);
            }
            else
            {
                // An edit records who changed the row and when, and leaves the creation fields,
                // Esvirt and Proman as they were.
                pedido.Usumod = usuario;
                pedido.Fecmod = DateTime.Now;
            }

            pedido.Medent = faena.MediasEnteras;
            pedido.Cuarte = faena.Cuarteado;
            pedido.Costil = faena.Costillar;
            pedido.Pulpas = faena.Pulpas;
            pedido.Carech = faena.CareConHueso;
            pedido.Caresh = faena.CareSinHueso;
        }
    }

    /// <summary>
    /// Graba el stock semanal: alta, edición o baja según lo cargado.
    /// </summary>
    private async Task GuardarStockAsync(SabioDbContext.SabioDbContext db,
                                         MiPedidoGuardarRequestDTO request,
                                         int semana,
                                         short deposito,
                                         short usuario)
    {
        // Tracked load of this depot's stock rows for the week, so the loop's changes are saved by
        // the caller.
        List<SabioDbContext.Fae_Ped_StockModel> existentes = await db.Fae_Ped_Stock
            .Where(p => p.Semana == semana && p.Deposi == deposito)
            .ToListAsync();

        foreach (MiPedidoStockGuardarDTO item in request.Stock)
        {
            SabioDbContext.Fae_Ped_StockModel? pedido = existentes.FirstOrDefault(p => p.Articu == item.Articulo);

            // A zero quantity removes the saved row, if there is one, and the delivery day sent
            // with it is ignored.
            if (item.Cantidad == 0)
            {
                if (pedido is not null)
                {
                    db.Fae_Ped_Stock.Remove(pedido);
                }
                continue;
            }

            if (pedido is null)
            {
                pedido = new SabioDbContext.Fae_Ped_StockModel
                {
                    Numero = await _pkSequenceService.GetNextAsync<SabioDbContext.Fae_Ped_StockModel>(db),
                    Semana = semana,
                    Deposi = deposito,
                    Articu = item.Articulo,
                    Feccar = DateTime.Now
                };
                db.Fae_Ped_Stock.Add(pedido);
                // As with faenas, a repeated article in the request updates the row just created.
                existentes.Add(pedido);
            }

            // Quantity, day and Usucar are overwritten on every save, new row or existing; Feccar
            // is written only at creation.
            pedido.Cantid = item.Cantidad;
            pedido.Diaent = item.DiaEntrega;
            pedido.Usucar = usuario;
        }
    }

    /// <summary>
    /// Suma de medias del pedido real de cada faena, para el recálculo de saldos.
    /// </summary>
    public async Task RecalcularDemandaAsync(SabioDbContext.SabioDbContext db, int semana)
    {
        // Loaded with tracking because Medped is written back on these plans.
        List<SabioDbContext.Fae_Plan_FaenaModel> planes = await db.Fae_Plan_Faena
            .Where(p => p.Semana == semana)
            .ToListAsync();

        // A week without plans returns before any save.
        if (planes.Count == 0)
        {
            return;
        }

        List<int> planIds = planes.Select(p => p.Numero).ToList();

        // Orders with Esvirt "S" are excluded, so virtual branches add nothing to a plan's demand.
        var pedidos = await db.Fae_Pedidos
            .AsNoTracking()
            .Where(p => planIds.Contains(p.Planfa) && p.Esvirt != "S")
            .Select(p => new
            {
                p.Planfa,
                p.Medtot
            })
            .ToListAsync();

        foreach (SabioDbContext.Fae_Plan_FaenaModel plan in planes)
        {
            // A plan with no matching order gets the sum of an empty set, 0, which resets any
            // earlier total. Example: non-virtual orders of 6 and 9 on one plan give Medped 15; a
            // virtual order of 3 on it is not counted.
            plan.Medped = pedidos.Where(d => d.Planfa == plan.Numero).Sum(d => d.Medtot);
        }

        // This method saves on its own, so it does not depend on a later save by its caller.
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Reglas de carga: devuelve el primer error encontrado, o null si todo pasa.
    /// </summary>
    private static string? Validar(MiPedidoGuardarRequestDTO request,
                                   List<SabioDbContext.Fae_Plan_FaenaModel> planes,
                                   bool esVirtual)
    {
        // Rules run per faena in this order and the first failure is returned, so a later rule is
        // reached only by faenas that passed the earlier ones; stock lines are checked only once
        // every faena passes.
        foreach (MiPedidoFaenaGuardarDTO faena in request.Faenas)
        {
            // Each PlanFaena must be one of the week's plans, which also keeps GuardarFaenasAsync
            // from writing orders for plans of other weeks.
            SabioDbContext.Fae_Plan_FaenaModel? plan = planes.FirstOrDefault(p => p.Numero == faena.PlanFaena);
            if (plan is null)
            {
                return "Una de las faenas del pedido no pertenece a la semana.";
            }

            string nombreDia = FaenasEtiquetas.Dia(plan.Diafae);

            if (faena.MediasEnteras < 0 || faena.Cuarteado < 0 || faena.Costillar < 0
                || faena.Pulpas < 0 || faena.CareConHueso < 0 || faena.CareSinHueso < 0)
            {
                return $"Faena {nombreDia}: las cantidades no pueden ser negativas.";
            }

            // Fuera de las sucursales virtuales se pide de a tres: 1 caja = 3 medias.
            if (!esVirtual
                && (faena.MediasEnteras % 3 != 0 || faena.Cuarteado % 3 != 0
                    || faena.Costillar % 3 != 0 || faena.Pulpas % 3 != 0))
            {
                // The two care quantities are left out of the threes rule and are tied to
                // Costillar by the last rule instead. Example: Cuarteado 6 passes, Cuarteado 4
                // fails.
                return $"Faena {nombreDia}: las cantidades se piden de a tres (1 caja = 3 medias).";
            }

            // Paridad: el costillar y las pulpas son las DOS MITADES de la misma media.
            if (faena.Costillar != faena.Pulpas && (faena.Costillar != 0 || faena.Pulpas != 0))
            {
                // Any difference is rejected; equal values, both 0 included, pass.
                return $"Faena {nombreDia}: el costillar tiene que igualar a las pulpas, "
                       + "son las dos mitades de la misma media.";
            }

            // El care c/hueso y el care s/hueso cierran exacto contra la cantidad de costillar.
            if (faena.CareConHueso + faena.CareSinHueso != faena.Costillar)
            {
                // This holds even when Costillar is 0, so both care quantities must then be 0.
                // Example: Costillar 6 with 3 and 3 passes, while 3 and 0 fails. A faena of all
                // zeros passes every rule and is later removed.
                return $"Faena {nombreDia}: el Care c/Hueso más el Care s/Hueso tiene que "
                       + $"cerrar contra el costillar ({faena.Costillar}).";
            }
        }

        foreach (MiPedidoStockGuardarDTO item in request.Stock)
        {
            if (item.Cantidad < 0)
            {
                return $"Artículo {item.Articulo}: la cantidad no puede ser negativa.";
            }
            // The day is checked only for positive quantities; a zero line passes with any day and
            // is removed on save.
            if (item.Cantidad > 0 && (item.DiaEntrega < 1 || item.DiaEntrega > 5))
            {
                return $"Artículo {item.Articulo}: el día de entrega tiene que ser de lunes a viernes.";
            }
        }

        // null tells GuardarAsync that every faena and stock line passed.
        return null;
    }
}
