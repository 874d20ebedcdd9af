/*
 * Builds the Libro Diario report for the company named by the caller's "Alias" claim.
 * ConsultarAsync checks the alias and date range. LeerRenglonesAsync then loads the filtered entry
 * lines and looks up account descriptions, cost center names and third-party names for them. In
 * summarized mode, LeerAsientosResumiblesAsync first finds the entries that touch summarizable
 * accounts. Componer lays out the rows: opening entries first, then either full detail or, for
 * each month, one consolidated entry followed by the other entries in detail. A single running
 * counter, passed by ref into AgregarDetalle, numbers every section in one sequence, so the order
 * of calls in Componer decides the numbering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Contabilidad;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public partial class LibroDiarioService : ServiceErrorBase, ILibroDiarioService
    {
        /// <summary>
        /// Creates a context per alias, so every query in this service runs against the database
        /// picked by the caller's claim.
        /// </summary>
        private readonly ISabioDbContextFactory _sabioDbContextFactory;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ISistemaConfigService _sistemaConfigService;

        /// <summary>Tipos de asiento de apertura y cierre de ejercicio.</summary>
        private const short TipoAsientoApertura = 3;
        private const short TipoAsientoCierre = 4;

        /// <summary>Tipos de asiento que se consolidan en un resumen mensual.</summary>
        private static readonly short[] TiposResumibles = { 1, 2 };

        /// <summary>Origen de cada tipo de fila del Libro Diario.</summary>
        private const short OrigenApertura = 1;
        /// <summary>
        /// Stored in each row's Origen so consumers can tell opening, monthly summary and detail
        /// rows apart.
        /// </summary>
        private const short OrigenResumen = 2;
        private const short OrigenDetalle = 3;

        /// <summary>Prefijo de los nombres de las cuentas acreedoras.</summary>
        private const string PrefijoHaber = " a ";

        public LibroDiarioService(
            ISabioDbContextFactory sabioDbContextFactory,
            IHttpContextAccessor httpContextAccessor,
            ISistemaConfigService sistemaConfigService)
        {
            _sabioDbContextFactory = sabioDbContextFactory;
            _httpContextAccessor = httpContextAccessor;
            _sistemaConfigService = sistemaConfigService;
        }

        /// <summary>
        /// Returns the value of the first "Alias" claim, or null when there is no HTTP context, no
        /// user or no such claim.
        /// </summary>
        private string? ObtenerAlias()
        {
            var httpContext = _httpContextAccessor.HttpContext;
            if (httpContext == null)
                return null;

            var aliasClaim = httpContext.User?.Claims
                .FirstOrDefault(c => c.Type == "Alias");

            return aliasClaim?.Value;
        }

        /// <summary>
        /// Libro Diario como reporte gerencial: los asientos del rango de fechas, con la
        /// apertura al frente y, si se pide, los asientos resumibles consolidados por mes.
        /// </summary>
        public async Task<LibroDiarioResponseDTO> ConsultarAsync(LibroDiarioFiltrosDTO? filtros)
        {
            // A null filter object behaves as all defaults: no date bounds, no business unit or
            // cost center filter, and no summarizing.
            filtros ??= new LibroDiarioFiltrosDTO();
            var response = new LibroDiarioResponseDTO();

            var alias = ObtenerAlias();
            // Without an alias no company database can be chosen, so the method returns an
            // unauthorized error before any database access.
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }

            try
            {
                // The supervisor check is passed on as esRoot, which decides whether entries
                // entered by root users are hidden.
                var esRoot = await _sistemaConfigService.EsUsuarioSupervisorAsync(alias);

                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                // Open bounds become 2000-01-01 and 2100-12-31. The time part is dropped so that
                // whole days are compared.
                var desde = (filtros.FechaDesde ?? new DateTime(2000, 1, 1)).Date;
                var hasta = (filtros.FechaHasta ?? new DateTime(2100, 12, 31)).Date;
                if (hasta < desde)
                {
                    response.Success = false;
                    response.Error = CreateParameterError("La fecha hasta no puede ser anterior a la fecha desde.");
                    return response;
                }

                var renglones = await LeerRenglonesAsync(db, filtros, desde, hasta, esRoot);
                // With no lines the default response is returned, and its rows and totals are left
                // unset.
                if (renglones.Count == 0)
                    return response;

                // The summarizable set is only queried in summarized mode. Otherwise an empty set
                // is passed, and Componer returns before it uses the set.
                var asientosResumibles = filtros.Resumido
                    ? await LeerAsientosResumiblesAsync(db, renglones.Select(r => r.Asiento).Distinct().ToList())
                    : new HashSet<int>();

                var filas = Componer(renglones, asientosResumibles, filtros);
                response.Filas = filas;
                response.TotalDebe = filas.Sum(f => f.Debe);
                response.TotalHaber = filas.Sum(f => f.Haber);
                // Counts distinct correlative numbers, so a monthly summary counts as one entry.
                // For example, two opening entries, one summary and three direct entries give 6.
                response.TotalAsientos = filas.Select(f => f.Numero).Distinct().Count();

                return response;
            }
            catch (Exception ex)
            {
                // Any failure, including in the lookups, is logged and turned into a generic error
                // response.
                MyLogger.logger.Error(ex, "LibroDiarioService.ConsultarAsync");
                response.Success = false;
                response.Error = CreateGenericError("No se pudo obtener el Libro Diario.");
                return response;
            }
        }

        /// <summary>Renglón de asiento, con los textos ya recortados.</summary>
        private sealed class RenglonDiario
        {
            public int Asiento { get; init; }
            public DateTime Fecha { get; init; }
            public string Concepto { get; init; } = string.Empty;
            public short TipoAsiento { get; init; }
            public short Reglon { get; init; }
            public string Cuenta { get; init; } = string.Empty;
            public string Descri { get; init; } = string.Empty;
            public string Tipo { get; init; } = string.Empty;
            public decimal Monto { get; init; }
            public short Cencos { get; init; }
            public string? NombreCentro { get; init; }
            public bool Presupuesto { get; init; }
            public bool Oculta { get; init; }
            public short Subtipo { get; init; }
            public string? Compro { get; init; }
            public string? Nrocom { get; init; }
            public string? Titular { get; init; }

            /// <summary>
            /// Any type other than "D", including an empty one, is treated as a credit.
            /// </summary>
            public bool EsDebe => Tipo == "D";
            public decimal Debe => EsDebe ? Monto : 0;
            public decimal Haber => EsDebe ? 0 : Monto;
        }

        /// <summary>
        /// Renglones de los asientos del rango, con la cuenta, el centro de costo y el titular.
        /// Filtra por unidad de negocio y centro de costo (0 = todos) y por real/presupuesto;
        /// un usuario que no es root no ve los asientos cargados por usuarios root.
        /// </summary>
        private static async Task<List<RenglonDiario>> LeerRenglonesAsync(
            SabioDbContext.SabioDbContext db,
            LibroDiarioFiltrosDTO filtros,
            DateTime desde,
            DateTime hasta,
            bool esRoot)
        {
            // The upper bound is exclusive on the day after hasta, so entries with a time of day
            // on the last day are still included.
            var hastaExcl = hasta.AddDays(1);
            var query = db.Asientos.AsNoTracking()
                .Where(a => a.Fecha >= desde && a.Fecha < hastaExcl)
                .Join(db.Detasientos.AsNoTracking(), a => a.Numero, d => d.Numero, (a, d) => new { a, d });

            // Zero or negative values mean no filter.
            if (filtros.Unineg > 0)
                query = query.Where(x => x.a.Unineg == filtros.Unineg);
            if (filtros.CentroCosto > 0)
                query = query.Where(x => x.d.Cencos == filtros.CentroCosto);
            // The filter applies only when exactly one of Reales or Presupuesto is set. Both or
            // neither keeps every entry, and Reales also keeps entries whose Presup is null.
            if (filtros.Reales && !filtros.Presupuesto)
                query = query.Where(x => x.a.Presup != true);
            else if (filtros.Presupuesto && !filtros.Reales)
                query = query.Where(x => x.a.Presup == true);
            if (!esRoot)
            {
                // The root-user subquery is composed into the main query rather than loaded, and
                // it hides entries whose Respon is a root user's number.
                var usuariosRoot = db.Usuarios.Where(u => u.Esroot == true).Select(u => (short?)u.Numero);
                query = query.Where(x => !usuariosRoot.Contains(x.a.Respon));
            }

            // Only the projected columns are read here. The name lookups below are done in memory
            // over these results.
            var filas = await query
                .Select(x => new
                {
                    x.a.Numero, x.a.Fecha, x.a.Concep, x.a.Tipo, x.a.Subtip, x.a.Presup, x.a.Oculta,
                    x.a.Compro, x.a.Nroint, x.d.Reglon, x.d.Cuenta, TipoRenglon = x.d.Tipo, x.d.Monto,
                    x.d.Cencos, x.d.Tercero
                })
                .ToListAsync();
            if (filas.Count == 0)
                return new List<RenglonDiario>();

            // Descriptions are fetched only for the accounts that appear. The lookup key is the
            // untrimmed account, and the text is trimmed afterwards.
            var cuentas = filas.Select(f => f.Cuenta).Distinct().ToList();
            var descri = await db.Plancuentas.AsNoTracking().Where(p => cuentas.Contains(p.Cuenta))
                .Select(p => new { p.Cuenta, p.Descri }).ToListAsync();
            // If the chart repeats an account, the first description read is kept.
            var descriPorCuenta = descri.GroupBy(p => p.Cuenta).ToDictionary(g => g.Key, g => g.First().Descri);
            // Every cost center is loaded, and duplicate numbers keep the first name.
            var centros = await db.Centros_Costo.AsNoTracking().Select(c => new { c.Numero, c.Nombre }).ToListAsync();
            var nombreCentro = centros.GroupBy(c => c.Numero).ToDictionary(g => g.Key, g => g.First().Nombre);
            // The third-party lookup is skipped entirely when no line references one.
            var terceros = filas.Where(f => f.Tercero != null).Select(f => f.Tercero!.Value).Distinct().ToList();
            var titulares = terceros.Count == 0
                ? new Dictionary<int, string>()
                : (await db.Cuentas.AsNoTracking().Where(c => terceros.Contains(c.Numint))
                    .Select(c => new { c.Numint, c.Nombre }).ToListAsync())
                    .ToDictionary(c => c.Numint, c => c.Nombre);

            // Sorted by date, entry number and line. Null columns become empty strings or zero,
            // and Nroint becomes text.
            return filas
                .OrderBy(f => f.Fecha).ThenBy(f => f.Numero).ThenBy(f => f.Reglon)
                .Select(f => new RenglonDiario
                {
                    Asiento = f.Numero,
                    Fecha = f.Fecha.Date,
                    Concepto = (f.Concep ?? string.Empty).Trim(),
                    TipoAsiento = f.Tipo ?? 0,
                    Reglon = f.Reglon,
                    Cuenta = (f.Cuenta ?? string.Empty).Trim(),
                    Descri = (descriPorCuenta.GetValueOrDefault(f.Cuenta ?? string.Empty) ?? string.Empty).Trim(),
                    Tipo = (f.TipoRenglon ?? string.Empty).Trim(),
                    Monto = f.Monto ?? 0m,
                    Cencos = f.Cencos ?? 0,
                    NombreCentro = f.Cencos != null ? nombreCentro.GetValueOrDefault(f.Cencos.Value)?.Trim() : null,
                    Presupuesto = f.Presup == true,
                    Oculta = f.Oculta == true,
                    Subtipo = f.Subtip ?? 0,
                    Compro = f.Compro?.Trim(),
                    Nrocom = f.Nroint?.ToString(),
                    Titular = f.Tercero != null ? titulares.GetValueOrDefault(f.Tercero.Value)?.Trim() : null
                })
                .ToList();
        }

        /// <summary>
        /// Asientos de la lista que tienen algún renglón en una cuenta marcada como resumible.
        /// </summary>
        private static async Task<HashSet<int>> LeerAsientosResumiblesAsync(
            SabioDbContext.SabioDbContext db,
            List<int> asientos)
        {
            // An empty list returns an empty set without a query.
            if (asientos.Count == 0)
                return new HashSet<int>();

            // Joins lines to the chart of accounts and keeps each entry number that has at least
            // one line in an account with Resumi set.
            var listaClie = await db.Detasientos.AsNoTracking()
                .Join(
                    db.Plancuentas.AsNoTracking(),
                    d => d.Cuenta,
                    p => p.Cuenta,
                    (d, p) => new { d, p })
                .Where(x => x.p.Resumi == true && asientos.Contains(x.d.Numero))
                .Select(x => x.d.Numero)
                .Distinct()
                .ToListAsync();

            // Copied into a HashSet so that Componer's EsResumible check is a constant-time
            // lookup.
            var resultado = new HashSet<int>();
            foreach (var numero in listaClie)
                resultado.Add(numero);

            return resultado;
        }

        /// <summary>
        /// Construye las filas del Libro Diario: primero la apertura, después el detalle de
        /// los movimientos o, en modo resumido, por cada mes un resumen de los asientos
        /// resumibles seguido del detalle de los demás.
        /// </summary>
        private static List<LibroDiarioFilaDTO> Componer(
            List<RenglonDiario> renglones,
            HashSet<int> asientosResumibles,
            LibroDiarioFiltrosDTO filtros)
        {
            // Sized to the line count as a capacity hint. Summarizing can yield fewer rows.
            var filas = new List<LibroDiarioFilaDTO>(renglones.Count);

            // The counter starts one below the first number, because each entry increments it
            // before use. For example, HojaInicial 5 numbers the first entry 5, and 0 or less
            // starts at 1.
            var correlativo = (filtros.HojaInicial > 0 ? filtros.HojaInicial : 1) - 1;

            // Mes and Ano both 0 means no month restriction. Otherwise both must match, so setting
            // only one of them excludes every line.
            bool DentroDelMes(DateTime fecha) =>
                (filtros.Mes == 0 && filtros.Ano == 0) ||
                (fecha.Month == filtros.Mes && fecha.Year == filtros.Ano);

            // A line is summarized only if its entry touches a summarizable account and the entry
            // type is 1 or 2.
            bool EsResumible(RenglonDiario r) =>
                asientosResumibles.Contains(r.Asiento) && TiposResumibles.Contains(r.TipoAsiento);

            var renglonesApertura = renglones
                .Where(r => r.TipoAsiento == TipoAsientoApertura && DentroDelMes(r.Fecha))
                .OrderBy(r => r.Fecha)
                .ThenBy(r => r.Asiento)
                .ThenBy(r => r.Reglon)
                .ToList();

            // Opening entries take the first numbers regardless of date order relative to the
            // other entries. Their lines keep their original Reglon.
            foreach (var grupo in renglonesApertura
                .GroupBy(r => r.Asiento)
                .OrderBy(g => g.First().Fecha)
                .ThenBy(g => g.Key))
            {
                correlativo++;

                foreach (var r in grupo)
                    filas.Add(ACaso(r, OrigenApertura, correlativo, r.Reglon, filtros));
            }

            // Every non-opening type, including closing entries, goes to the movement list.
            var renglonesMovimiento = renglones
                .Where(r => r.TipoAsiento != TipoAsientoApertura && DentroDelMes(r.Fecha))
                .ToList();

            // In non-summarized mode all movements are listed in detail, grouped by entry in date
            // order.
            if (!filtros.Resumido)
            {
                AgregarDetalle(filas, renglonesMovimiento, ref correlativo, filtros);
                return filas;
            }

            var resumibles = renglonesMovimiento
                .Where(r => EsResumible(r))
                .ToList();
            var directos = renglonesMovimiento
                .Where(r => !EsResumible(r))
                .ToList();

            // Months are taken from all movements, so a month with only direct entries still gets
            // its detail.
            var meses = renglonesMovimiento
                .Select(r => new { r.Fecha.Year, r.Fecha.Month })
                .Distinct()
                .OrderBy(m => m.Year)
                .ThenBy(m => m.Month)
                .ToList();

            foreach (var mes in meses)
            {
                var delMes = resumibles
                    .Where(r => r.Fecha.Year == mes.Year && r.Fecha.Month == mes.Month)
                    .ToList();

                // A summary entry, and its correlative number, exists only for months with
                // summarizable lines.
                if (delMes.Count > 0)
                {
                    correlativo++;

                    // The summary is dated on the last day of the month when FinDeMes is set,
                    // otherwise on the first. A leap-year February gives the 29th.
                    var fechaResumen = filtros.FinDeMes
                        ? new DateTime(mes.Year, mes.Month, DateTime.DaysInMonth(mes.Year, mes.Month))
                        : new DateTime(mes.Year, mes.Month, 1);

                    // Summary lines are renumbered from 1 in the order of the groups below.
                    var reglonResumen = (short)0;

                    // Type is part of the key, so an account's debits and credits stay on separate
                    // lines. Different Descri or Oculta values also split an account into separate
                    // lines. Groups are ordered by type text, then by account.
                    var cuentasDelMes = delMes
                        .GroupBy(r => new { r.Cuenta, r.Descri, r.Tipo, r.Oculta })
                        .OrderBy(g => g.Key.Tipo)
                        .ThenBy(g => g.Key.Cuenta);

                    foreach (var grupo in cuentasDelMes)
                    {
                        var esDebe = grupo.Key.Tipo == "D";

                        var totalGrupo = grupo.Sum(r => r.Monto);

                        // Asiento is 0 because the row spans several entries. Cost center and
                        // budget flag come from the group's first line.
                        filas.Add(new LibroDiarioFilaDTO
                        {
                            Origen = OrigenResumen,
                            Numero = correlativo,
                            Asiento = 0,
                            Fecha = fechaResumen,
                            Concepto = string.Empty,
                            Reglon = ++reglonResumen,
                            Cuenta = grupo.Key.Cuenta,
                            Nombre = NombreConPrefijo(grupo.Key.Descri, esDebe, filtros.PrefijarHaber),
                            Debe = esDebe ? totalGrupo : 0,
                            Haber = esDebe ? 0 : totalGrupo,
                            Cencos = grupo.First().Cencos,
                            NombreCentro = grupo.First().NombreCentro,
                            Presupuesto = grupo.First().Presupuesto,
                            Subtipo = 0,
                            Oculta = grupo.Key.Oculta
                        });
                    }
                }

                // Direct entries of the month follow its summary, continuing the same counter.
                var directosDelMes = directos
                    .Where(r => r.Fecha.Year == mes.Year && r.Fecha.Month == mes.Month)
                    .ToList();

                AgregarDetalle(filas, directosDelMes, ref correlativo, filtros);
            }

            return filas;
        }

        /// <summary>
        /// Agrupa los renglones por asiento, ordenados por fecha y número de asiento, y numera
        /// cada asiento con el correlativo siguiente.
        /// </summary>
        private static void AgregarDetalle(
            List<LibroDiarioFilaDTO> filas,
            List<RenglonDiario> renglones,
            ref int correlativo,
            LibroDiarioFiltrosDTO filtros)
        {
            // Each entry gets the next number through the ref counter, so the caller continues
            // from where this left off. Entries are ordered by date, then by number.
            foreach (var grupo in renglones
                .GroupBy(r => r.Asiento)
                .OrderBy(g => g.First().Fecha)
                .ThenBy(g => g.Key))
            {
                correlativo++;

                // An entry's lines are listed by their Reglon.
                foreach (var r in grupo.OrderBy(x => x.Reglon))
                    filas.Add(ACaso(r, OrigenDetalle, correlativo, r.Reglon, filtros));
            }
        }

        /// <summary>
        /// Fila del Libro Diario a partir de un renglón de asiento.
        /// </summary>
        private static LibroDiarioFilaDTO ACaso(
            RenglonDiario r,
            short origen,
            int correlativo,
            short reglon,
            LibroDiarioFiltrosDTO filtros) => new()
        {
            Origen = origen,
            Numero = correlativo,
            Asiento = r.Asiento,
            Fecha = r.Fecha,
            Concepto = r.Concepto,
            Reglon = reglon,
            Cuenta = r.Cuenta,
            Nombre = NombreConPrefijo(r.Descri, r.EsDebe, filtros.PrefijarHaber),
            Debe = r.Debe,
            Haber = r.Haber,
            Compro = r.Compro,
            Nrocom = r.Nrocom,
            Titular = r.Titular,
            Cencos = r.Cencos,
            NombreCentro = r.NombreCentro,
            Presupuesto = r.Presupuesto,
            Subtipo = r.Subtipo,
            Oculta = r.Oculta
        };

        /// <summary>
        /// Only credit lines get the prefix, and only when PrefijarHaber is set. For example, a
        /// credit to "Caja" becomes " a Caja".
        /// </summary>
        private static string NombreConPrefijo(string descri, bool esDebe, bool prefijar)
        {
            if (esDebe || !prefijar)
                return descri;

            return PrefijoHaber + descri;
        }
    }
}
