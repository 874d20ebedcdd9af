/*
 * Builds the weekly slaughter consolidation and closes a week. ObtenerAsync reads the week's
 * plans, branch parameters, orders and stock through one context and adds up orders per branch and
 * across branches. ArmarReparto then flattens orders and stock into RepartoItem rows, each with a
 * delivery day, family, presentation, branch and quantity. Those rows feed both
 * ArmarResumenDiaTipo and ArmarMatriz, so the reparto must be built before either runs.
 * CerrarSemanaAsync finds the meat-working, non-virtual branches with no order in the week's
 * plans, sets the week's state to C and returns those branches as steps.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Faenas;
using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Planificacion;
using SabioDbContext;


namespace SabioAPI.Services.Faenas
{
    /// <summary>
    /// Consolidado de faena: suma por sucursal los pedidos y el stock de una
    /// semana y los reparte por día de entrega, familia y presentación. La
    /// matriz se arma por familia, con una columna por sucursal cargada.
    /// </summary>
    public class FaenasConsolidadoService : FaenasServiceBase, IFaenasConsolidadoService
    {
        /// <summary>
        /// Each public method creates its own context from this factory, using the alias from the
        /// base class, and disposes it when the method returns.
        /// </summary>
        private readonly ISabioDbContextFactory _sabioContextFactory;
        /// <summary>
        /// Resolves the requested week into a Fae_Semanas row and maps it for the response; both
        /// public methods stop early when it returns null.
        /// </summary>
        private readonly IFaenasSemanasService _semanasService;
        /// <summary>
        /// Supplies the table that maps a faena day and a presentation to a delivery day, a family
        /// and a next-week flag.
        /// </summary>
        private readonly IFaenasDiasEntregaService _diasEntregaService;
        private readonly IFaenasPedidosService _pedidosService;

        /// <summary>
        /// Presentation code given to every stock item; ArmarResumenDiaTipo checks for it to label
        /// those rows as stock instead of asking FaenasEtiquetas.
        /// </summary>
        private const string PresentacionStock = "T";

        public FaenasConsolidadoService(IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory sabioDbContextFactory,
            IFaenasSemanasService semanasService,
            IFaenasDiasEntregaService diasEntregaService,
            IFaenasPedidosService pedidosService)
            : base(httpContextAccessor)
        {
            _sabioContextFactory = sabioDbContextFactory;
            _semanasService = semanasService;
            _diasEntregaService = diasEntregaService;
            _pedidosService = pedidosService;
        }

        public async Task<ConsolidadoResponseDTO> ObtenerAsync(int semana)
        {
            // The alias picks the database for the current request; await using disposes the
            // context on every return path, including the early failure.
            await using SabioDbContext.SabioDbContext context = _sabioContextFactory.CreateDbContext(GetAlias());

            // From here on the code filters by semanaModel.Numero, not by the raw semana argument.
            Fae_SemanasModel semanaModel = await _semanasService.ResolverAsync(context, semana, GetUsuario());
            if (semanaModel == null)
            {
                // A fresh DTO is returned through FallarParametro, so no partial consolidation is
                // sent back.
                return FallarParametro(new ConsolidadoResponseDTO(), "La semana no existe.");
            }

            // These rows are only read, so change tracking is turned off; ordering by Numero fixes
            // the order of Faenas and of the MediasPorFaena keys.
            List<Fae_Plan_FaenaModel> planes = await context.Fae_Plan_Faena
                .AsNoTracking()
                .Where(p => p.Semana == semanaModel.Numero)
                .OrderBy(p => p.Numero)
                .ToListAsync();

            // A null Faena is reported as 0, so a plan with no real slaughter recorded still maps.
            List<FaenaPlanificadaDTO> faenas = planes.Select(p => new FaenaPlanificadaDTO
            {
                Numero = p.Numero,
                Semana = p.Semana,
                DiaFaena = p.Diafae,
                FechaFaena = p.Fecfae,
                FechaJaula = p.Fecjau,
                MediasPedidas = p.Medped,
                AnimalesComprar = p.Anicom,
                MediasResultantes = p.Medres,
                RemanenteProduccion = p.Rempro,
                FaenaReal = p.Faena ?? 0,
                Obsolmedornes = p.Observ
            }).ToList();

            List<int> planIds = planes.Select(p => p.Numero).ToList();

            // Loaded once and passed to ArmarReparto, which looks up each order's faena day and
            // presentation in it.
            List<FaenaDiaEntregaDTO> matriz = await _diasEntregaService.ObtenerMatrizAsync(context);

            // Ordered by deposit, which fixes the order of Sucursales and of the matrix columns;
            // Nombre is null when no deposit row matches.
            var sucursales = await context.Fae_Suc_Param
                .AsNoTracking()
                .OrderBy(s => s.Deposi)
                .Select(s => new
                {
                    s.Deposi,
                    Codigo = s.Codsuc,
                    Nombre = context.Depositos.Where(d => d.Numero == s.Deposi).Select(d => d.Nombre).FirstOrDefault(),
                    s.Marca,
                    EsVirtual = s.Esvirt == "S",
                    TrabajaCarne = s.Tracar == "S"
                })
                .ToListAsync();

            // With no plans the query is skipped and an empty list is used, because no order can
            // reference a plan of this week.
            List<Fae_PedidosModel> pedidos = planIds.Count == 0
                ? new List<Fae_PedidosModel>()
                : await context.Fae_Pedidos
                    .AsNoTracking()
                    .Where(p => planIds.Contains(p.Planfa))
                    .ToListAsync();

            // Stock is filtered by week, not by plan, but it is read only when the week has at
            // least one plan; a week with no plans reports zero stock units.
            List<Fae_Ped_StockModel> stock = planIds.Count == 0
                ? new List<Fae_Ped_StockModel>()
                : await context.Fae_Ped_Stock
                    .AsNoTracking()
                    .Where(s => s.Semana == semanaModel.Numero)
                    .ToListAsync();

            ConsolidadoResponseDTO response = new ConsolidadoResponseDTO
            {
                Semana = _semanasService.Mapear(semanaModel),
                Faenas = faenas,
                Sucursales = sucursales.Select(s =>
                {
                    // Every branch in Fae_Suc_Param gets an entry, even with no orders; its sums
                    // are then 0 and Cargado is false.
                    List<Fae_PedidosModel> propios = pedidos.Where(p => p.Deposi == s.Deposi).ToList();
                    // MediasPorFaena has a key for every plan of the week, 0 where the branch
                    // ordered nothing for it; ToDictionary needs plan numbers to be distinct.
                    return new ConsolidadoSucursalDTO
                    {
                        Deposito = s.Deposi,
                        Codigo = s.Codigo,
                        Nombre = s.Nombre,
                        Marca = s.Marca,
                        EsVirtual = s.EsVirtual,
                        Cargado = propios.Count > 0,
                        MediasEnteras = propios.Sum(p => p.Medent),
                        Cuarteado = propios.Sum(p => p.Cuarte),
                        Costillar = propios.Sum(p => p.Costil),
                        Pulpas = propios.Sum(p => p.Pulpas),
                        CareConHueso = propios.Sum(p => p.Carech),
                        CareSinHueso = propios.Sum(p => p.Caresh),
                        SubtotalMedias = propios.Sum(p => p.Medtot),
                        UnidadesStock = stock.Where(x => x.Deposi == s.Deposi).Sum(x => x.Cantid),
                        MediasPorFaena = planes.ToDictionary(
                            plan => plan.Numero,
                            plan => propios.Where(p => p.Planfa == plan.Numero).Sum(p => p.Medtot))
                    };
                }).ToList()
            };

            // Totals are added from the per-branch figures, so they only count orders from
            // deposits listed in Fae_Suc_Param.
            response.Totales.MediasEnteras = response.Sucursales.Sum(s => s.MediasEnteras);
            response.Totales.Cuarteado = response.Sucursales.Sum(s => s.Cuarteado);
            response.Totales.Costillar = response.Sucursales.Sum(s => s.Costillar);
            response.Totales.Pulpas = response.Sucursales.Sum(s => s.Pulpas);
            response.Totales.CareConHueso = response.Sucursales.Sum(s => s.CareConHueso);
            response.Totales.CareSinHueso = response.Sucursales.Sum(s => s.CareSinHueso);
            response.Totales.SubtotalMedias = response.Sucursales.Sum(s => s.SubtotalMedias);
            // Same as SubtotalMedias but without virtual branches; for example, real branches with
            // 40 and 25 plus a virtual one with 10 give 75 here and 75 + 10 = 85 in
            // SubtotalMedias.
            response.Totales.MediasBocasReales = response.Sucursales.Where(s => !s.EsVirtual).Sum(s => s.SubtotalMedias);

            // Matrix columns: only loaded, non-virtual branches, in deposit order.
            List<string> codigos = response.Sucursales
                .Where(s => s.Cargado && !s.EsVirtual)
                .Select(s => s.Codigo)
                .ToList();

            // Counts meat-working, non-virtual branches with no order this week, the same rule
            // CerrarSemanaAsync uses to list them.
            response.Totales.BocasPendientes = sucursales.Count(s =>
                s.TrabajaCarne && !s.EsVirtual && !response.Sucursales.Any(r => r.Deposito == s.Deposi && r.Cargado));

            // Built from all branches, including virtual ones, so a matrix row Total can exceed
            // the sum of its codigos columns.
            List<RepartoItem> reparto = ArmarReparto(planes, pedidos, stock, response.Sucursales, matriz);

            response.ResumenDiaTipo = ArmarResumenDiaTipo(reparto);

            // One matriz per family: G (colgado) and J (cajas).
            response.MatrizColgado = ArmarMatriz("G", codigos, reparto);
            // Stock items always carry family J, so they appear in MatrizCajas and never in
            // MatrizColgado.
            response.MatrizCajas = ArmarMatriz("J", codigos, reparto);

            return response;
        }

        /// <summary>
        /// Cierra una semana: deja la semana en estado "C" (cerrada) y devuelve como
        /// pasos las sucursales que cerraron sin pedido, que se toman como 0.
        /// </summary>
        public async Task<FaenaAccionResponseDTO> CerrarSemanaAsync(ConsolidadoCerrarSemanaRequestDTO request)
        {
            await using SabioDbContext.SabioDbContext context = _sabioContextFactory.CreateDbContext(GetAlias());

            Fae_SemanasModel semanaModel = await _semanasService.ResolverAsync(context, request.Semana, GetUsuario());
            if (semanaModel == null)
            {
                return FallarParametro(new FaenaAccionResponseDTO(), "La semana no existe.");
            }

            // Projected to plan numbers only; with no plans the list is empty and the next query
            // matches no order.
            List<int> planIds = await context.Fae_Plan_Faena
                .Where(p => p.Semana == semanaModel.Numero)
                .Select(p => p.Numero)
                .ToListAsync();

            // Distinct deposits with at least one order in any plan of the week.
            List<short> cargados = await context.Fae_Pedidos
                .Where(p => planIds.Contains(p.Planfa))
                .Select(p => p.Deposi)
                .Distinct()
                .ToListAsync();

            // Same criteria as BocasPendientes in ObtenerAsync: works meat, not virtual, no order.
            var sinPedido = await context.Fae_Suc_Param
                .Where(s => s.Tracar == "S" && s.Esvirt != "S" && !cargados.Contains(s.Deposi))
                .Select(s => new { Codigo = s.Codsuc, Nombre = context.Depositos.Where(d => d.Numero == s.Deposi).Select(d => d.Nombre).FirstOrDefault() })
                .ToListAsync();

            // FaenaId echoes the requested value, not semanaModel.Numero.
            FaenaAccionResponseDTO response = new FaenaAccionResponseDTO
            {
                Exito = true,
                FaenaId = request.Semana,
                Pasos = sinPedido
                    .Select(s => $"{s.Codigo} - {s.Nombre} cerró sin pedido: se asume 0.")
                    .ToList()
            };

            // The state changes only after the missing sucursales have been read, so the steps
            // describe the week as it stood when it was closed. Closing an already closed week
            // just writes C again and repeats the list.
            semanaModel.Estado = "C";
            // The change is saved only if ResolverAsync returned an entity tracked by this
            // context; if the save throws, the closing step below is never added.
            await context.SaveChangesAsync();

            response.Pasos.Add("Semana cerrada: pasa a estado C.");

            return response;
        }

        /// <summary>
        /// Arma el reparto del consolidado: pedidos (día de entrega según la
        /// matriz de días de entrega) + stock (familia J, presentación T).
        /// </summary>
        private static List<RepartoItem> ArmarReparto(List<Fae_Plan_FaenaModel> planes, List<Fae_PedidosModel> pedidos,
            List<Fae_Ped_StockModel> stock, List<ConsolidadoSucursalDTO> sucursales, List<FaenaDiaEntregaDTO> matriz)
        {
            List<RepartoItem> reparto = new();
            // Only deposits that have a branch entry get a code; orders or stock from any other
            // deposit are dropped below.
            Dictionary<short, string> codigoPorDeposito = sucursales.ToDictionary(s => s.Deposito, s => s.Codigo);

            foreach (Fae_PedidosModel pedido in pedidos)
            {
                // An order whose plan is not in this week's list, or whose deposit has no code, is
                // skipped.
                Fae_Plan_FaenaModel? plan = planes.FirstOrDefault(p => p.Numero == pedido.Planfa);
                if (plan == null || !codigoPorDeposito.TryGetValue(pedido.Deposi, out string? codigo)) continue;

                foreach (string presentacion in Presentaciones)
                {
                    // A zero quantity adds no item, so empty cells never create matrix rows; any
                    // other value, including a negative one, is kept.
                    int cantidad = CantidadDe(pedido, presentacion);
                    if (cantidad == 0) continue;

                    // The first row matching the plan's faena day and the presentation decides the
                    // delivery day and family; with no match, that quantity is left out of the
                    // reparto.
                    FaenaDiaEntregaDTO? entrega = matriz.FirstOrDefault(m => m.DiaFaena == plan.Diafae && m.Presentacion == presentacion);
                    if (entrega == null) continue;

                    reparto.Add(new RepartoItem(
                        Dia: entrega.DiaEntrega,
                        SemanaSiguiente: entrega.SemanaSiguiente,
                        Familia: entrega.Familia,
                        Presentacion: presentacion,
                        Sucursal: codigo,
                        Cantidad: cantidad));
                }
            }

            // Stock with no positive quantity is ignored; each kept row keeps its own delivery day
            // and always counts for the current week.
            foreach (Fae_Ped_StockModel s in stock.Where(s => s.Cantid > 0))
            {
                if (!codigoPorDeposito.TryGetValue(s.Deposi, out string? codigo)) continue;

                reparto.Add(new RepartoItem(
                    Dia: s.Diaent,
                    SemanaSiguiente: false,
                    Familia: "J",
                    Presentacion: PresentacionStock,
                    Sucursal: codigo,
                    Cantidad: s.Cantid));
            }

            return reparto;
        }

        /// <summary>
        /// Arma la matriz de una familia: una columna por sucursal y una fila
        /// por día de entrega, primero los de la semana y luego los de la
        /// semana siguiente.
        /// </summary>
        private static ConsolidadoMatrizDTO ArmarMatriz(string familia, List<string> codigos, List<RepartoItem> reparto)
        {
            ConsolidadoMatrizDTO matriz = new ConsolidadoMatrizDTO
            {
                Familia = familia,
                NombreFamilia = FaenasEtiquetas.Familia(familia),
                Sucursales = codigos
            };

            // Rows of other families are dropped first, so each matrix sees only its own items.
            List<RepartoItem> porFamilia = reparto.Where(r => r.Familia == familia).ToList();

            // False sorts before true, so current-week days come first; for example, G items (day
            // 2, S01, 10), (day 2, S02, 4) and (day 1 next week, S01, 3) give a day 2 row with
            // total 14, then a day 1 (sem. sig.) row with total 3.
            foreach (var grupo in porFamilia
                .GroupBy(r => (r.Dia, r.SemanaSiguiente))
                .OrderBy(g => g.Key.SemanaSiguiente)
                .ThenBy(g => g.Key.Dia))
            {
                ConsolidadoMatrizFilaDTO fila = new ConsolidadoMatrizFilaDTO
                {
                    DiaEntrega = grupo.Key.Dia,
                    SemanaSiguiente = grupo.Key.SemanaSiguiente,
                    Etiqueta = grupo.Key.SemanaSiguiente
                        ? FaenasEtiquetas.Dia((int)grupo.Key.Dia) + " (sem. sig.)"
                        : FaenasEtiquetas.Dia((int)grupo.Key.Dia),
                    Total = grupo.Sum(r => r.Cantidad)
                };

                // Every column gets a value, 0 when the branch has nothing that day, so all rows
                // have the same keys; items from branches outside codigos count in Total only.
                foreach (string codigo in codigos)
                {
                    fila.PorSucursal[codigo] = grupo.Where(r => r.Sucursal == codigo).Sum(r => r.Cantidad);
                }

                matriz.Filas.Add(fila);
            }

            return matriz;
        }

        /// <summary>
        /// Resumen por día de entrega, familia y presentación, con el detalle
        /// por sucursal.
        /// </summary>
        private static List<ConsolidadoResumenDiaDTO> ArmarResumenDiaTipo(List<RepartoItem> reparto)
        {
            // One entry per delivery day, week flag, family and presentation; ties after family
            // keep the order in which the groups first appear in the reparto, which puts order
            // presentations before stock.
            return reparto
                .GroupBy(r => (r.Dia, r.SemanaSiguiente, r.Familia, r.Presentacion))
                .OrderBy(g => g.Key.SemanaSiguiente)
                .ThenBy(g => g.Key.Dia)
                .ThenBy(g => g.Key.Familia)
                .Select(g => new ConsolidadoResumenDiaDTO
                {
                    DiaEntrega = g.Key.Dia,
                    Etiqueta = g.Key.SemanaSiguiente
                        ? FaenasEtiquetas.Dia((int)g.Key.Dia) + " (sem. sig.)"
                        : FaenasEtiquetas.Dia((int)g.Key.Dia),
                    Presentacion = g.Key.Presentacion,
                    NombrePresentacion = g.Key.Presentacion == PresentacionStock
                        ? "Stock (artículos)"
                        : FaenasEtiquetas.Presentacion(g.Key.Presentacion),
                    Familia = g.Key.Familia,
                    Cantidad = g.Sum(r => r.Cantidad),
                    Sucursales = g.GroupBy(r => r.Sucursal)
                        .OrderBy(s => s.Key)
                        .Select(s => $"{s.Key} {s.Sum(r => r.Cantidad)}")
                        .ToList()
                }).ToList();
        }

        /// <summary>
        /// Maps a presentation code to the matching order field; an unknown code gives 0, which
        /// ArmarReparto treats as nothing to add.
        /// </summary>
        private static int CantidadDe(Fae_PedidosModel pedido, string presentacion) => presentacion switch
        {
            "M" => pedido.Medent,
            "Q" => pedido.Cuarte,
            "C" => pedido.Costil,
            "P" => pedido.Pulpas,
            "H" => pedido.Carech,
            "S" => pedido.Caresh,
            _ => 0
        };

        /// <summary>
        /// Presentaciones en el orden del consolidado: M, Q, C, P, H, S.
        /// </summary>
        private static readonly string[] Presentaciones = new string[] { "M", "Q", "C", "P", "H", "S" };

        /// <summary>
        /// One quantity of one presentation for one branch on one delivery day; Dia is cast to int
        /// when it is labelled.
        /// </summary>
        private record RepartoItem(
            short Dia,
            bool SemanaSiguiente,
            string Familia,
            string Presentacion,
            string Sucursal,
            int Cantidad);
    }
}
