/*
 * Serves read-only cheque queries over an EF Core context that each call receives as an argument.
 * Third-party cheques come from the V_Cheques3_1 view and own cheques from V_Chequespro_1;
 * Movcheques3, Movchequespro, Movcontables, Movbancos and Tparticulares are joined in for movement
 * history and account lookups. The views hold one row per movement of a cheque, so each list
 * method groups rows per cheque, keeps the newest row and then filters on that current row.
 * Filters that can run in SQL are applied before ToListAsync; ordering, the remaining filters and
 * paging run in memory. Only the pending-amount total goes through the injected cache.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Tesoreria;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Consultas de cheques de terceros y propios, adaptadas desde el reporte applet de cheques.
    /// Por ahora solo SELECT (sin imprimir, sin persistir cambios de estado).
    /// </summary>
    public class TesoreriaService : ITesoreriaService
    {
        /// <summary>
        /// Used only by ObtenerMontoChequesPendientesAsync; no DbContext is held, because every
        /// method receives the context as a parameter.
        /// </summary>
        private readonly ICacheService _cacheService;

        public TesoreriaService(
            ICacheService cacheService)
        {
            _cacheService = cacheService;
        }


        /// <inheritdoc />
        /// <summary>
        /// Monto del saldo pendiente del rubro: vencidos en la fecha en adelante,
        /// con filtros de estado, presupuesto y terminación.
        /// Cacheado por 5 min (misma clave compartida por todos los endpoints y componentes).
        /// </summary>
        public async Task<decimal> ObtenerMontoChequesPendientesAsync(
            SabioDbContext.SabioDbContext db,
            int ctacte,
            int numDias = 2,
            int numEst = 0,
            int numPre = -2,
            int numTer = -2)
        {
            // The cutoff is midnight numDias days before today. If today is day D and numDias is
            // the default 2, cheques due on D-2 or later count. The cutoff is computed before the
            // cache lookup and is not part of the key, so a cached value keeps the cutoff it was
            // computed with until the entry expires.
            var fechaLimite = DateTime.Today.AddDays(-numDias);

            // Every filter parameter appears in the key, so each combination gets its own entry.
            // The prefix derived from db keeps entries for different contexts apart as far as
            // CachePorBase.Prefijo distinguishes them.
            string cacheKey = $"{CachePorBase.Prefijo(db)}cheques_pend_{ctacte}_{numDias}_{numEst}_{numPre}_{numTer}";
            // The lambda computes the value that GetOrCreateAsync stores under the key with a
            // five-minute lifetime.
            return await _cacheService.GetOrCreateAsync(
                cacheKey,
                async () =>
                {
                    // This is a deferred subquery that is not executed here. It selects the
                    // entries of the account and is embedded into the view query through Contains,
                    // so the whole total is one SQL statement.
                    var asientosCuenta = db.Movcontables
                        .AsNoTracking()
                        .Where(m => m.Ctacte == ctacte)
                        .Select(m => m.Asient);

                    // A numEst of 0 falls back to state 1. The default call and an explicit
                    // numEst=1 therefore return the same amount but use different cache keys.
                    int estadoFiltro = numEst != 0 ? numEst : 1;

                    // The state and due-date filters apply to every movement row before grouping.
                    // The row chosen per cheque below is therefore the newest among the rows that
                    // already passed these filters.
                    var query = db.V_Cheques3_1
                        .AsNoTracking()
                        .Where(v => asientosCuenta.Contains(v.Asient))
                        .Where(v => v.Numest == estadoFiltro)
                        .Where(v => v.Fecven >= fechaLimite);

                    // The value -2 disables this budget filter. A null Presup is compared as 0.
                    if (numPre != -2)
                        query = query.Where(v => (v.Presup ?? 0) == numPre);

                    // The value -2 disables this filter. A null Tercer is compared as 0.
                    if (numTer != -2)
                        query = query.Where(v => (v.Tercer ?? 0) == numTer);

                    // Grouping by Numint keeps one row per cheque: the row with the highest
                    // Asient, with ties broken by the newest Fecest. This runs in SQL, so the
                    // GroupBy/First shape must stay translatable by the provider.
                    var filas = await query
                        .GroupBy(v => v.Numint)
                        .Select(g => g.OrderByDescending(v => v.Asient)
                                      .ThenByDescending(v => v.Fecest)
                                      .First())
                        .ToListAsync();

                    // Null amounts add as 0, and an empty result yields 0.
                    return filas.Sum(v => v.Monto ?? 0);
                },
                TimeSpan.FromMinutes(5));
        }



        #region ConsultarChequesTerceros ==================================================================

        /// <summary>
        /// Loads the rows that pass the SQL-side filters and reduces them to the current row per
        /// Numint. It then applies the remaining filters in memory, orders and maps the rows, and
        /// returns one page. Count, page count and totals are computed over the full filtered list,
        /// not only the page.
        /// </summary>
        public async Task<ChequesTercerosResponseDTO> ConsultarChequesTercerosAsync(
            SabioDbContext.SabioDbContext db,
            ChequesTercerosFiltrosDTO filtros,
            bool contaPresu)
        {
            // AsQueryable lets the conditional Where calls below reassign the same IQueryable
            // variable.
            var query = db.V_Cheques3_1.AsNoTracking().AsQueryable();

            // Each `is > 0` pattern skips null, 0 and negative values. A filter value of 0
            // therefore means no restriction on cost centre, cash box or branch.
            if (filtros.CenCos is > 0)
                query = query.Where(v => v.Cencos == filtros.CenCos);

            if (filtros.Caja is > 0)
                query = query.Where(v => v.Numcaj == filtros.Caja);

            if (filtros.Sucursal is > 0)
                query = query.Where(v => v.Numsuc == filtros.Sucursal);

            // Si la persona (caja/banco/cuenta/persona) es presupuestaria,
            // se incluyen solo reales o presupuestarios; si es real, solo reales.
            if (contaPresu)
            {
                // When both flags or neither flag is set, no budget restriction applies. Presup 1
                // counts as budget; null or any other value counts as real.
                if (filtros.Presupuesto && !filtros.Reales)
                    query = query.Where(v => (v.Presup ?? 0) == 1);
                else if (filtros.Reales && !filtros.Presupuesto)
                    query = query.Where(v => (v.Presup ?? 0) != 1);
            }
            else
            {
                // Without budget accounting, only rows whose Presup is null or not 1 are visible,
                // whatever the flags say.
                query = query.Where(v => (v.Presup ?? 0) != 1);
            }

            // For the state-date type, the upper bound runs in SQL before grouping. The row picked
            // per cheque is then the newest one with Fecest up to FechaHasta, so the state
            // reflects that cut-off. Rows with null Fecest drop out here, and the in-memory upper
            // bound below skips this type.
            if (filtros.TipoFecha == (int)TipoFechaChequesTerceros.Estado)
            {
                if (filtros.FechaHasta.HasValue)
                    query = query.Where(v => v.Fecest <= filtros.FechaHasta.Value.Date);
            }

            // Materializes the SQL-filtered rows. Every later step works on this in-memory list.
            var rows = await query.ToListAsync();

            // One current row per cheque: the highest Asient wins, then the latest Fecest. The
            // own-cheque methods use the opposite priority.
            var grupos = rows.GroupBy(v => v.Numint);
            IEnumerable<V_Cheques3_1Model> latest = grupos.Select(g =>
                g.OrderByDescending(v => v.Asient)
                 .ThenByDescending(v => v.Fecest)
                 .First());

            // Runs after grouping, so it tests the cheque's current state rather than any past
            // movement. A value of 0 or less means all states.
            if (filtros.Estado > 0)
                latest = latest.Where(v => v.Numest == filtros.Estado);

            // Applies only for a positive bank code.
            if (filtros.Banco is > 0)
                latest = latest.Where(v => (int?)v.Banco == filtros.Banco);

            if (filtros.FechaDesde.HasValue)
            {
                // Truncated to midnight, so any row dated on the FechaDesde day passes. Each date
                // type falls back to Fecha when its own date is null, and an unrecognized
                // TipoFecha compares Fecha.
                var desde = filtros.FechaDesde.Value.Date;
                latest = filtros.TipoFecha switch
                {
                    (int)TipoFechaChequesTerceros.Vencimiento => latest.Where(v => (v.Fecven ?? v.Fecha) >= desde),
                    (int)TipoFechaChequesTerceros.Confeccion => latest.Where(v => (v.Feccon ?? v.Fecha) >= desde),
                    (int)TipoFechaChequesTerceros.Estado => latest.Where(v => (v.Fecest ?? v.Fecha) >= desde),
                    _ => latest.Where(v => v.Fecha >= desde)
                };
            }

            if (filtros.FechaHasta.HasValue && filtros.TipoFecha != (int)TipoFechaChequesTerceros.Estado)
            {
                // Compared against midnight of FechaHasta, so a stored date with a time later that
                // same day falls outside. The state-date type is excluded because it was already
                // bounded in SQL.
                var hasta = filtros.FechaHasta.Value.Date;
                latest = filtros.TipoFecha switch
                {
                    (int)TipoFechaChequesTerceros.Vencimiento => latest.Where(v => (v.Fecven ?? v.Fecha) <= hasta),
                    (int)TipoFechaChequesTerceros.Confeccion => latest.Where(v => (v.Feccon ?? v.Fecha) <= hasta),
                    _ => latest.Where(v => v.Fecha <= hasta)
                };
            }

            if (!string.IsNullOrWhiteSpace(filtros.NroCheque))
            {
                // A substring match on the decimal text of the number. For example, NroCheque "12"
                // matches 1200 and 3124.
                latest = latest.Where(v => v.Numero.ToString().Contains(filtros.NroCheque.Trim(), StringComparison.Ordinal));
            }

            if (!string.IsNullOrWhiteSpace(filtros.Titular))
            {
                // Both sides are upper-cased with the invariant culture and compared ordinally,
                // which gives a case-insensitive substring test. A null holder becomes "" and
                // matches no non-blank filter.
                var tit = filtros.Titular.Trim().ToUpperInvariant();
                latest = latest.Where(v => (v.Titula ?? "").ToUpperInvariant().Contains(tit, StringComparison.Ordinal));
            }

            // Filtro "a la orden": el applet usa Noalao=1 (no es a la orden) o Noalao=0 (a la orden).
            // Asumimos que siempre los dos toggles no están ambos desactivados a la vez.
            if (filtros.IncluirNoALaOrden && !filtros.IncluirALaOrden)
                latest = latest.Where(v => (v.Noalao ?? 0) == 1);
            else if (!filtros.IncluirNoALaOrden && filtros.IncluirALaOrden)
                latest = latest.Where(v => (v.Noalao ?? 0) == 0);

            // Filtro "Tipo" del applet: propios son los que tienen Tercer=0 en vista;
            // terceros (incluye cheques de terceros en cartera y los recibidos).
            if (filtros.IncluirPropios && !filtros.IncluirTerceros)
                latest = latest.Where(v => (v.Tercer ?? 0) == 0);
            else if (!filtros.IncluirPropios && filtros.IncluirTerceros)
                latest = latest.Where(v => (v.Tercer ?? 0) == 1);

            // Filtro "tipo de valor"
            if (filtros.IncluirCheques && !filtros.IncluirDocumentos)
                latest = latest.Where(v => (v.Docume ?? 0) != 1); // !docume
            else if (!filtros.IncluirCheques && filtros.IncluirDocumentos)
                latest = latest.Where(v => (v.Docume ?? 0) == 1); // docume

            // Filtro "e-Cheq" del applet (Filtroe-Cheq en cvcheques3.cls): 2 = todos,
            // 1 = solo e-Cheq (E_Cheq), 0 = solo papel.
            if (filtros.ECheque is (short)FiltroECheque.SoloECheq or (short)FiltroECheque.SoloPapel)
                latest = latest.Where(v => (v.E_Cheq ?? 0) == filtros.ECheque);

            // Filtro "Cliente" del applet: verClientesCheques3() en cvcheques3.cls
            //   presentacion: JOIN movcheque3.asient = movcontable1.asient AND Estado=1
            //   si este movimiento contable (m.ctacte) coincide con el cliente elegido -> incluye
            // Tomamos el movimiento contable (m.ctacte) vía
            // Movcheques3Model directo (V_Cheques3_1 no trae el Ctacte del movimiento-cheque en sí).
            if (filtros.Cliente is > 0)
            {
                // A separate query, run after the view rows are already in memory. It collects the
                // distinct Numint of every state-1 movement whose accounting entry belongs to the
                // chosen account.
                var numintsCliente = await db.Movcheques3
                    .AsNoTracking()
                    .Join(db.Movcontables.AsNoTracking(), mc => mc.Asient, m => m.Asient,
                        (mc, m) => new { mc, m })
                    .Where(z => z.m.Ctacte == filtros.Cliente && z.mc.Estado == 1)
                    .Select(z => z.mc.Numint)
                    .Distinct()
                    .ToListAsync();

                // The hash set keeps each membership test in the in-memory filter constant-time.
                var set = numintsCliente.ToHashSet();
                latest = latest.Where(v => set.Contains(v.Numint));
            }

            if (!string.IsNullOrWhiteSpace(filtros.SearchText))
            {
                // One upper-cased term is matched against holder, number text and bank name, and a
                // hit in any one of them keeps the row. Upper-casing has no effect on the digits
                // of the number.
                var s = filtros.SearchText.Trim().ToUpperInvariant();
                latest = latest.Where(v =>
                    (v.Titula ?? "").ToUpperInvariant().Contains(s, StringComparison.Ordinal) ||
                    v.Numero.ToString().Contains(s, StringComparison.Ordinal) ||
                    (v.Nomban ?? "").ToUpperInvariant().Contains(s, StringComparison.Ordinal));
            }

            // Ordered by due date, or by issue date when the due date is null. The list is fully
            // built so that count and totals cover every match.
            var list = latest
                .OrderBy(v => v.Fecven ?? v.Fecha)
                .Select(MapChequeItem)
                .ToList();

            #region Paginacion
            // Page size defaults to 50 when it is 0 or negative and is capped at 500, so a request
            // for 1000 becomes 500. Pages start at 1; a page past the end returns no items but the
            // correct counts.
            int pageSize = filtros.PageSize <= 0 ? 50 : Math.Min(filtros.PageSize, 500);
            int pagina = filtros.Pagina <= 0 ? 1 : filtros.Pagina;
            int totalCount = list.Count;

            var paginated = list
                .Skip((pagina - 1) * pageSize)
                .Take(pageSize)
                .ToList();

            // Totals are grouped by currency code and name and summed in the original currency
            // (Monori), so amounts in different currencies are never added together here.
            var totalesPorMoneda = list
                .GroupBy(i => new { i.Moneda, i.Nommon })
                .Select(g => new ChequesTercerosTotalMonedaDTO
                {
                    Moneda = g.Key.Moneda,
                    Nommon = g.Key.Nommon,
                    Monori = g.Sum(x => x.Monori)
                })
                .ToList();

            // TotalPaginas rounds up. For example, 101 items with page size 50 give Ceiling(2.02)
            // = 3 pages, and an empty list gives 0.
            return new ChequesTercerosResponseDTO
            {
                Success = true,
                Items = paginated,
                TotalesPorMoneda = totalesPorMoneda,
                MontoTotal = list.Sum(i => i.Monto), // compatibilidad: suma en moneda local (sin conversión)
                TotalCount = totalCount,
                Pagina = pagina,
                PageSize = pageSize,
                TotalPaginas = totalCount == 0 ? 0 : (int)Math.Ceiling((double)totalCount / pageSize)
            };
            #endregion
        }

        /// <inheritdoc />
        public async Task<List<MovimientoChequeDTO>> ConsultarMovChequesTercerosAsync(
            SabioDbContext.SabioDbContext db,
            int numint)
        {
            // Movement history of one third-party cheque. Each Movcheques3 row is joined to its
            // accounting entry and then to Tparticulares through the entry's Destin to get a
            // description. Because these are inner joins, a movement lacking either match is left
            // out. The four-key ordering gives a deterministic sequence when dates repeat.
            var list = await db.Movcheques3
                .AsNoTracking()
                .Join(db.Movcontables.AsNoTracking(), mc => mc.Asient, m => m.Asient,
                    (mc, m) => new { mc, m })
                .Join(db.Tparticulares.AsNoTracking(), z => z.m.Destin, tp => tp.Partic,
                    (z, tp) => new { z.mc, z.m, tp })
                .Where(z => z.mc.Numint == numint)
                .Select(z => new MovimientoChequeDTO
                {
                    Asient = z.mc.Asient,
                    Reglon = z.mc.Reglon,
                    Estado = z.mc.Estado.ToString(),
                    Fecha = z.m.Fecha,
                    Destin = z.m.Destin,
                    Detail = z.tp.Detail,
                    Fii = z.mc.Fii
                })
                .OrderBy(x => x.Fecha)
                .ThenBy(x => x.Fii)
                .ThenBy(x => x.Asient)
                .ThenBy(x => x.Reglon)
                .ToListAsync();

            return list;
        }

        /// <inheritdoc />
        public async Task<ChequeTerceroItemDTO?> ObtenerChequeTerceroAsync(
            SabioDbContext.SabioDbContext db,
            int numint)
        {
            // Picks the current row in memory with the same priority as the list query (highest
            // Asient, then latest Fecest), so the detail and the list agree. The method returns
            // null when the cheque has no rows.
            var rows = await db.V_Cheques3_1
                .AsNoTracking()
                .Where(v => v.Numint == numint)
                .ToListAsync();

            var latest = rows
                .OrderByDescending(v => v.Asient)
                .ThenByDescending(v => v.Fecest)
                .FirstOrDefault();

            return latest == null ? null : MapChequeItem(latest);
        }

        /// <inheritdoc />
        public async Task<int> ConsultarCtaCteChequesTercerosAsync(
            SabioDbContext.SabioDbContext db,
            int numint,
            short numEst)
        {
            // Returns the account of an accounting entry in which the cheque had state numEst.
            // With several matches it is the first row the database returns; with none it is the
            // default value, 0.
            var ctacte = await db.Movcheques3
                .AsNoTracking()
                .Join(db.Movcontables.AsNoTracking(), mc => mc.Asient, m => m.Asient,
                    (mc, m) => new { mc, m })
                .Where(z => z.mc.Estado == numEst && z.mc.Numint == numint)
                .Select(z => z.m.Ctacte)
                .FirstOrDefaultAsync();

            return ctacte;
        }

        #region Helpers

        private static ChequeTerceroItemDTO MapChequeItem(SabioDbContext.V_Cheques3_1Model v)
        {
            // Monto original en la moneda del cheque (cvcheques3.mostrarMonOri / montori():
            // monto / tasa de cotización); la moneda local conserva el monto en pesos.
            var tasa = (v.Tasa is 0 or null) ? 1m : v.Tasa!.Value;
            // Espres takes Presup when present, then the view's Espres, then 0. The other nullable
            // flags default to 0.
            return new ChequeTerceroItemDTO
            {
                Numint = v.Numint,
                Banco = v.Banco,
                Nomban = v.Nomban,
                Numero = v.Numero,
                Fecha = v.Fecha,
                Fecven = v.Fecven,
                Monto = v.Monto ?? 0,
                Moneda = v.Moneda,
                Nommon = v.Nommon,
                Tasa = v.Tasa,
                Titula = v.Titula,
                Numest = v.Numest,
                Estado = v.Estado,
                Asient = v.Asient,
                Reglon = v.Reglon,
                Fecest = v.Fecest,
                Espres = v.Presup ?? v.Espres ?? 0,
                Noalao = v.Noalao ?? 0,
                Nomcaj = v.Nomcaj,
                Nromov = v.Nromov,
                Tercer = v.Tercer ?? 0,
                Cuenta = v.Cuenta,
                Docume = v.Docume ?? 0,
                E_Cheq = v.E_Cheq ?? 0,
                Numcaj = v.Numcaj ?? 0,
                Destin = v.Destin,
                Monori = Math.Round((v.Monto ?? 0) / tasa, 2)
            };
        }

        #endregion

        #endregion ConsultarChequesTerceros ==================================================================



        #region Lo que SI entiendo  y puedo hacer generico ==================================================================

        #region ConsultarChequesPropios ==


        /// <summary>
        /// VerTodaChequera switches to listing a whole checkbook range, which ignores the panel
        /// filters and paging. Otherwise the normal filtered and paged list is returned.
        /// </summary>
        public async Task<ChequesPropiosResponseDTO> ConsultarChequesPropiosAsync(
        SabioDbContext.SabioDbContext db,
        ChequesPropiosFiltrosDTO filtros,
        bool contaPresu)
        {
            if (filtros.VerTodaChequera)
                return await ConsultarChequerasCompletasAsync(db, filtros, contaPresu);

            return await ConsultarChequesPropiosNormalAsync(db, filtros, contaPresu);
        }

        private async Task<ChequesPropiosResponseDTO> ConsultarChequesPropiosNormalAsync(
            SabioDbContext.SabioDbContext db,
            ChequesPropiosFiltrosDTO filtros,
            bool contaPresu)
        {
            // Rows with Cheque 0 are excluded in SQL before any other filter.
            var query = db.V_Chequespro_1
                .AsNoTracking()
                .Where(v => v.Cheque != 0);

            // Copied into a local for the lambda. Its .Value is non-null because the `is > 0`
            // check has just succeeded.
            var chequeraProp = filtros.Chequera;
            if (chequeraProp is > 0)
                query = query.Where(v => v.Cheque == chequeraProp.Value);

            // ContaPresu del applet: si la caja/banco del usuario no es presupuestaria,
            // oculta los movimientos presupuestados (Presup=1).
            if (!contaPresu)
                query = query.Where(v => (v.Presup ?? 0) == 0);

            // Materializes the SQL-filtered rows; grouping and every other filter run in memory.
            var rows = await query.ToListAsync();

            // Loaded once per call and shared by every mapped row to set PuedeImprimirCheque.
            var tiposImprimibles = await ObtenerTiposChequeraImprimiblesAsync(db);

            // One current row per physical cheque (Cheque+Numero). Here the latest Fecest wins and
            // Asient only breaks ties, the reverse of the third-party priority. In a descending
            // LINQ to Objects sort, null Fecest values go last.
            var latest = rows
                .GroupBy(v => new { v.Cheque, v.Numero })
                .Select(g => g.OrderByDescending(v => v.Fecest)
                              .ThenByDescending(v => v.Asient)
                              .First());

            // Runs on the current row per cheque, so the state filter tests the present state.
            latest = AplicarFiltrosChequesPropios(latest, filtros);

            var list = latest
                .OrderBy(v => v.Fecven ?? v.Fecha)
                .Select(v => MapChequePropioItem(v, tiposImprimibles, null))
                .ToList();

            // Paging and the total are computed over the whole filtered list.
            return BuildChequesPropiosResponse(list, filtros);
        }

        #region AplicarFiltrosChequesPropios ==

        /// <summary>
        /// In-memory filters for own cheques: state, date range, number text, holder and free text.
        /// Each filter is skipped when its input is blank or not positive. Both date bounds apply
        /// here; only the due date and the confection date have their own case, and any other
        /// TipoFecha compares Fecha.
        /// </summary>
        private static IEnumerable<V_Chequespro_1Model> AplicarFiltrosChequesPropios(
            IEnumerable<V_Chequespro_1Model> latest,
            ChequesPropiosFiltrosDTO filtros)
        {
            if (filtros.Estado > 0)
                latest = latest.Where(v => v.Numest == filtros.Estado);

            // FechaDesde is truncated to midnight, and each date type falls back to Fecha when its
            // own date is null.
            if (filtros.FechaDesde.HasValue)
            {
                var desde = filtros.FechaDesde.Value.Date;
                latest = filtros.TipoFecha switch
                {
                    (int)TipoFechaChequesPropios.Vencimiento => latest.Where(v => (v.Fecven ?? v.Fecha) >= desde),
                    (int)TipoFechaChequesPropios.Confeccion => latest.Where(v => (v.Feccon ?? v.Fecha) >= desde),
                    _ => latest.Where(v => v.Fecha >= desde)
                };
            }

            // Compared against midnight of FechaHasta, so a stored time later that same day falls
            // outside the range.
            if (filtros.FechaHasta.HasValue)
            {
                var hasta = filtros.FechaHasta.Value.Date;
                latest = filtros.TipoFecha switch
                {
                    (int)TipoFechaChequesPropios.Vencimiento => latest.Where(v => (v.Fecven ?? v.Fecha) <= hasta),
                    (int)TipoFechaChequesPropios.Confeccion => latest.Where(v => (v.Feccon ?? v.Fecha) <= hasta),
                    _ => latest.Where(v => v.Fecha <= hasta)
                };
            }

            if (!string.IsNullOrWhiteSpace(filtros.NroCheque))
            {
                // A substring test on the number's text. For example, "7" matches 17 and 700.
                latest = latest.Where(v => v.Numero.ToString().Contains(filtros.NroCheque.Trim(), StringComparison.Ordinal));
            }

            if (!string.IsNullOrWhiteSpace(filtros.Titular))
            {
                var tit = filtros.Titular.Trim().ToUpperInvariant();
                // A case-insensitive substring test through invariant upper-casing and ordinal
                // comparison. A null holder never matches a non-blank filter.
                latest = latest.Where(v => (v.Titula ?? "").ToUpperInvariant().Contains(tit, StringComparison.Ordinal));
            }

            if (!string.IsNullOrWhiteSpace(filtros.SearchText))
            {
                // A hit in holder, number text or bank name is enough to keep the row.
                var s = filtros.SearchText.Trim().ToUpperInvariant();
                latest = latest.Where(v =>
                    (v.Titula ?? "").ToUpperInvariant().Contains(s, StringComparison.Ordinal) ||
                    v.Numero.ToString().Contains(s, StringComparison.Ordinal) ||
                    (v.Nomban ?? "").ToUpperInvariant().Contains(s, StringComparison.Ordinal));
            }

            return latest;
        }

        #endregion

        #endregion

        #region ConsultarMovChequesPropios ======

        /// <inheritdoc />
        public async Task<List<MovimientoChequeDTO>> ConsultarMovChequesPropiosAsync(
            SabioDbContext.SabioDbContext db,
            short chequera,
            int numero)
        {
            // History of one own cheque, keyed by checkbook and number, with each movement joined
            // to its entry and to the Tparticulares description. Only state-5 movements with a
            // non-zero entry are kept. That filter compares Estado as text because it runs after
            // projection into the DTO; Fii carries the movement's own date.
            var list = await db.Movchequespro
                .AsNoTracking()
                .Join(db.Movcontables.AsNoTracking(), mp => mp.Asient, m => m.Asient,
                    (mp, m) => new { mp, m })
                .Where(z => z.mp.Cheque == chequera && z.mp.Numero == numero)
                .Join(db.Tparticulares.AsNoTracking(), z => z.m.Destin, tp => tp.Partic,
                    (z, tp) => new MovimientoChequeDTO
                    {
                        Asient = z.mp.Asient,
                        Reglon = z.mp.Reglon,
                        Estado = z.mp.Estado.ToString(),
                        Fecha = z.m.Fecha,
                        Destin = z.m.Destin,
                        Detail = tp.Detail,
                        Fii = z.mp.Fecha
                    })
                .Where(x => x.Estado == "5" && x.Asient != 0)
                .OrderBy(x => x.Fecha)
                .ThenBy(x => x.Fii)
                .ThenBy(x => x.Asient)
                .ThenBy(x => x.Reglon)
                .ToListAsync();

            return list;
        }

        #endregion

        #region ObtenerChequePropioAsync ========

        /// <inheritdoc />
        public async Task<ChequePropioItemDTO?> ObtenerChequePropioAsync(
            SabioDbContext.SabioDbContext db,
            short chequera,
            int numero)
        {
            // Loads every movement row of the cheque, and the current one is chosen in memory.
            var rows = await db.V_Chequespro_1
                .AsNoTracking()
                .Where(v => v.Cheque == chequera && v.Numero == numero)
                .ToListAsync();

            // Uses the same priority as the list: latest Fecest, then highest Asient. The result
            // is null when there are no rows.
            var latest = rows
                .OrderByDescending(v => v.Fecest)
                .ThenByDescending(v => v.Asient)
                .FirstOrDefault();

            if (latest == null) return null;

            // Printable types are fetched only when a cheque exists.
            var tiposImprimibles = await ObtenerTiposChequeraImprimiblesAsync(db);
            return MapChequePropioItem(latest, tiposImprimibles, null);
        }

        #endregion

        #region ConsultarCtaCteChequesPropios ========

        /// <inheritdoc />
        public async Task<int> ConsultarCtaCteChequesPropiosAsync(
            SabioDbContext.SabioDbContext db,
            short chequera,
            int numero)
        {
            // Returns the account of an entry in which the cheque has state 5. With several
            // matches it is the first row the database returns; with none it is the default value.
            var ctacte = await db.Movcontables
                .AsNoTracking()
                .Join(db.Movchequespro.AsNoTracking(), m => m.Asient, mp => mp.Asient,
                    (m, mp) => new { m, mp })
                .Where(x => x.mp.Estado == 5
                         && x.mp.Numero == numero
                         && x.mp.Cheque == chequera)
                .Select(x => x.m.Ctacte)
                .FirstOrDefaultAsync();

            return ctacte;
        }

        #endregion

        #region ConsultarCtaBancoChequesPropios ==

        /// <inheritdoc />
        public async Task<string?> ConsultarCtaBancoChequesPropiosAsync(
            SabioDbContext.SabioDbContext db,
            int asiento,
            short reglon)
        {
            // Finds the bank movement identified by entry and line, joins Movbancos.Numero to
            // Cuebancos.Numero, and returns that bank account's Cuenta. The result is null when
            // nothing matches.
            var cuenta = await db.Movbancos
                .AsNoTracking()
                .Join(db.Cuebancos.AsNoTracking(), mb => mb.Numero, cb => cb.Numero,
                    (mb, cb) => new { mb, cb })
                .Where(x => x.mb.Asient == asiento && x.mb.Reglon == reglon)
                .Select(x => x.cb.Cuenta)
                .FirstOrDefaultAsync();

            return cuenta;
        }

        #endregion

        #endregion


        #region ObtenerChequerasCatalogoAsync ========

        /// <inheritdoc />
        public async Task<List<ChequeraItemDTO>> ObtenerChequerasCatalogoAsync(SabioDbContext.SabioDbContext db, bool todas = true)
        {
            // Only checkbooks with Presup 0 are listed, ordered by number, with just their number
            // and name.
            var lista = await db.Chequeras
                .AsNoTracking()
                .Where(c => c.Presup ==0)
                .OrderBy(c => c.Numero)
                .Select(c => new ChequeraItemDTO
                {
                    Numero = c.Numero,
                    Nombre = c.Nombre
                })
                .ToListAsync();

            return lista;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Uses the same paging rules as third-party cheques: size 50 by default, capped at 500,
        /// and pages from 1. Null amounts add as 0 to MontoTotal.
        /// </summary>
        private static ChequesPropiosResponseDTO BuildChequesPropiosResponse(
            List<ChequePropioItemDTO> list,
            ChequesPropiosFiltrosDTO filtros)
        {
            int pageSize = filtros.PageSize <= 0 ? 50 : Math.Min(filtros.PageSize, 500);
            int pagina = filtros.Pagina <= 0 ? 1 : filtros.Pagina;
            int totalCount = list.Count;

            var paginated = list.Skip((pagina - 1) * pageSize).Take(pageSize).ToList();

            return new ChequesPropiosResponseDTO
            {
                Success = true,
                Items = paginated,
                MontoTotal = list.Sum(i => i.Monto ?? 0),
                TotalCount = totalCount,
                Pagina = pagina,
                PageSize = pageSize,
                TotalPaginas = totalCount == 0 ? 0 : (int)Math.Ceiling((double)totalCount / pageSize)
            };
        }

        /// <summary>
        /// PuedeImprimirCheque is true when the row's Tipo is in the printable set. The usado value
        /// is copied into Usado as given, and nullable flags default to 0.
        /// </summary>
        private static ChequePropioItemDTO MapChequePropioItem(
            V_Chequespro_1Model v,
            HashSet<short> tiposImprimibles,
            string? usado)
        {
            return new ChequePropioItemDTO
            {
                Cheque = v.Cheque,
                Banco = v.Banco,
                Nomban = v.Nomban,
                Numero = v.Numero,
                Fecha = v.Fecha,
                Fecven = v.Fecven,
                Monto = v.Monto,
                Tipo = v.Tipo,
                Nomtip = v.Nomtip,
                Titula = v.Titula,
                Numest = v.Numest,
                Estado = v.Estado,
                Asient = v.Asient,
                Reglon = v.Reglon,
                Fecest = v.Fecest,
                Presup = v.Presup ?? 0,
                Nromov = v.Nromov ?? 0,
                Noalao = v.Noalao ?? 0,
                Feccon = v.Feccon,
                Usado = usado,
                PuedeImprimirCheque = tiposImprimibles.Contains(v.Tipo)
            };
        }

        /// <summary>
        /// Printable types are checkbook types whose Xmllay is neither null nor empty and whose
        /// upper-cased name is not MANUAL, so any casing of that name is excluded.
        /// </summary>
        private static async Task<HashSet<short>> ObtenerTiposChequeraImprimiblesAsync(SabioDbContext.SabioDbContext db)
        {
            var lista = await db.Tipochequeras
                .AsNoTracking()
                .Where(t => t.Xmllay != null && t.Xmllay != "" && t.Nombre.ToUpper() != "MANUAL")
                .Select(t => t.Numero)
                .ToListAsync();
            return lista.ToHashSet();
        }

        /// <summary>
        /// Devuelve todas las chequeras que comparten el mismo rango de numeración
        /// (rango dentro de la cuenta bancaria), con sus últimos movimientos.
        /// </summary>
        private async Task<ChequesPropiosResponseDTO> ConsultarChequerasCompletasAsync(
            SabioDbContext.SabioDbContext db,
            ChequesPropiosFiltrosDTO filtros,
            bool contaPresu)
        {
            // A deferred projection reused by both lookup branches; Desde and Hasta become the
            // range bounds Nromin and Nromax.
            var chequesBase = db.Chequeras
                .AsNoTracking()
                .Select(c => new
                {
                    c.Numero, c.Banco, Nromin = c.Desde, Nromax = c.Hasta,
                    c.Codbco, c.Codcta, c.Codpai, c.Codmon, c.Clave, c.Tbinum
                });

            (short, int, int, short, short, string, string, string) chequeraInfo;

            // A checkbook number takes precedence over a cheque number. With neither, the call
            // returns Success = false instead of listing everything.
            if (filtros.Chequera.HasValue)
            {
                var ch = await chequesBase.FirstOrDefaultAsync(c => c.Numero == filtros.Chequera.Value);
                if (ch == null)
                    return new ChequesPropiosResponseDTO { Success = false, Message = "Chequera no encontrada." };

                chequeraInfo = (ch.Numero, ch.Nromin, ch.Nromax,
                    ch.Codbco, ch.Codcta, ch.Codpai ?? "", ch.Codmon ?? "", ch.Clave);
            }
            else if (filtros.Numero.HasValue)
            {
                var n = filtros.Numero.Value;
                // The first checkbook whose range contains the number is used. If ranges overlap,
                // this is whichever row the database returns first.
                var ch = await chequesBase
                    .Where(c => c.Nromin <= n && n <= c.Nromax)
                    .FirstOrDefaultAsync();

                if (ch == null)
                    return new ChequesPropiosResponseDTO { Success = false, Message = "Número de cheque fuera de rango." };

                chequeraInfo = (ch.Numero, ch.Nromin, ch.Nromax,
                    ch.Codbco, ch.Codcta, ch.Codpai ?? "", ch.Codmon ?? "", ch.Clave);
            }
            else
            {
                return new ChequesPropiosResponseDTO { Success = false, Message = "Debe indicar chequera o número." };
            }

            // desdeChequera is the checkbook number itself. desdeNum and hastaNum start as the
            // full range and are narrowed below.
            var (desdeChequera, desdeNum, hastaNum, codbco, codcta, codpai, codmon, clave) = chequeraInfo;

            // Rango del filtro (Cantidad[Desde]/Cantidad[Hasta]):
            // acota la renderización preservando intacto el rango de la chequera para el paginador.
            // Si Desde < del rango → vuelve al original; si Hasta > → usa Hasta.
            if (filtros.Desde.HasValue && filtros.Desde.Value >= desdeNum)
                desdeNum = filtros.Desde.Value;
            // Each bound narrows only when it falls inside the range. For example, range
            // 1000..1049 with Desde 1010 and Hasta 2000 becomes 1010..1049.
            if (filtros.Hasta.HasValue && filtros.Hasta.Value <= hastaNum)
                hastaNum = filtros.Hasta.Value;

            // Si el filtro colapsó el rango (Hasta < Desde), no hay cheques que renderizar.
            var asients = hastaNum < desdeNum
                ? new List<int>()
                : await db.Chequeras
                    .AsNoTracking()
                    .Where(c => c.Codbco == codbco && c.Codcta == codcta
                             && (c.Codpai ?? "") == codpai  && (c.Codmon ?? "") == codmon)
                    .SelectMany(c => db.Movcontables.AsNoTracking()
                        .Where(m => m.Numche == c.Numero
                                 && m.Nromin >= desdeNum
                                 && m.Nromax <= hastaNum)
                        .Select(m => m.Asient))
                    .Distinct()
                    .ToListAsync();

            // The entries come from every checkbook sharing bank, account, country and currency
            // codes with the selected one, with null country and currency compared as "". Only
            // movements whose Nromin..Nromax lies fully inside the narrowed range are kept. An
            // empty list is used when the range collapsed.
            var asientList = asients;

            // The local list of entries is sent to the database as a membership test on Asient.
            var rows = await db.V_Chequespro_1
                .AsNoTracking()
                .Where(v => asientList.Contains(v.Asient))
                .ToListAsync();

            // 1 fila por cheque físico (Cheque+Numero), tomando el movimiento más reciente
            var movLatest = rows
                .GroupBy(v => new { v.Cheque, v.Numero })
                .Select(g => g.OrderByDescending(v => v.Fecest)
                              .ThenByDescending(v => v.Asient)
                              .First())
                .ToList();

            // Builds a dictionary of the minimum Tipoban per entry, over every bank movement in
            // the table, keyed by Asient.
            var movbanIndex = await db.Movbancos
                .AsNoTracking()
                .GroupBy(m => m.Asient)
                .Select(g => new { Asient = g.Key, Tipoban = g.Min(m => m.Tipoban) })
                .ToDictionaryAsync(x => x.Asient, x => x.Tipoban);

            // A clave of "T" (trimmed, any case) selects Tipoban 1; anything else, including null,
            // selects 0. Rows whose entry has no bank movement are dropped by TryGetValue.
            short claveFiltro = (clave ?? "").Trim().ToUpperInvariant() == "T" ? (short)1 : (short)0;
            var tiposImprimibles = await ObtenerTiposChequeraImprimiblesAsync(db);

            // No hay filtros adicionales en este modo: filtros del panel (estado, fecha, titular, etc.) se ignoran.
            var list = movLatest
                .Where(v => movbanIndex.TryGetValue(v.Asient, out var tb) && tb == claveFiltro)
                .OrderBy(v => v.Numero)
                .Select(v =>
                {
                    return MapChequePropioItem(v, tiposImprimibles, null);
                })
                .ToList();

            // Everything is returned as one page: PageSize equals the item count and TotalPaginas
            // is 1, or 0 when the list is empty.
            return new ChequesPropiosResponseDTO
            {
                Success = true,
                Items = list,
                MontoTotal = list.Sum(i => i.Monto ?? 0),
                TotalCount = list.Count,
                Pagina = 1,
                PageSize = list.Count,
                TotalPaginas = list.Count == 0 ? 0 : 1
            };
        }

        /// <summary>
        /// A date test on an already mapped item. The reference date is chosen by TipoFecha with
        /// fallbacks to Fecha, and a missing date becomes DateTime.MinValue. That value fails any
        /// FechaDesde but passes any FechaHasta; with no bounds set, every item passes.
        /// </summary>
        private static bool PasaFiltrosFecha(ChequePropioItemDTO item, ChequesPropiosFiltrosDTO filtros)
        {
            if (!filtros.FechaDesde.HasValue && !filtros.FechaHasta.HasValue) return true;

            var fechaRef = filtros.TipoFecha switch
            {
                (int)TipoFechaChequesPropios.Vencimiento => item.Fecven ?? item.Fecha ?? DateTime.MinValue,
                (int)TipoFechaChequesPropios.Confeccion => item.Feccon ?? item.Fecha ?? DateTime.MinValue,
                _ => item.Fecha ?? DateTime.MinValue
            };

            if (filtros.FechaDesde.HasValue && fechaRef.Date < filtros.FechaDesde.Value.Date) return false;
            if (filtros.FechaHasta.HasValue && fechaRef.Date > filtros.FechaHasta.Value.Date) return false;

            return true;
        }

        /// <summary>
        /// A blank filter accepts everything. Otherwise this is a substring test on the number's
        /// decimal text, so "05" matches 1050 but not 5.
        /// </summary>
        private static bool PasaFiltroNroCheque(int numero, string? nroCheque)
        {
            if (string.IsNullOrWhiteSpace(nroCheque)) return true;
            return numero.ToString().Contains(nroCheque.Trim(), StringComparison.Ordinal);
        }

        /// <summary>
        /// A blank filter accepts everything. Otherwise both sides are invariantly upper-cased for
        /// a case-insensitive ordinal substring test.
        /// </summary>
        private static bool PasaFiltroTitular(string? titula, string? filtro)
        {
            if (string.IsNullOrWhiteSpace(filtro)) return true;
            return (titula ?? "").ToUpperInvariant().Contains(filtro.Trim().ToUpperInvariant(), StringComparison.Ordinal);
        }

        /// <summary>
        /// A blank search accepts everything. Otherwise a hit in holder, number text or bank name
        /// is enough.
        /// </summary>
        private static bool PasaFiltroSearch(ChequePropioItemDTO item, string? search)
        {
            if (string.IsNullOrWhiteSpace(search)) return true;
            var s = search.Trim().ToUpperInvariant();
            return (item.Titula ?? "").ToUpperInvariant().Contains(s, StringComparison.Ordinal)
                || item.Numero.ToString().Contains(s, StringComparison.Ordinal)
                || (item.Nomban ?? "").ToUpperInvariant().Contains(s, StringComparison.Ordinal);
        }

        #endregion
    }
}
