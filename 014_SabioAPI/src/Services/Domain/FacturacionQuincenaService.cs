/*
 * Lists a customer's pending delivery-note lines for a date range and prepares them for
 * fortnightly invoicing. CargarPendientesAsync reads the note lines with their client, work site,
 * VAT rate, remaining balance and earlier applications, and AsignarPreciosAsync then prices them
 * per price list. ConsultarAsync groups the lines by voucher, account and work site, and evaluates
 * and summarises each group. ConsultarDetalleAsync does the same for one group and also returns
 * its lines and per-article balances. Both open one context per call with the caller's Alias and
 * stop early when Validar rejects the filter.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using NpgsqlTypes;
using SabioAPI.Interfaces;
using SabioAPI.Services.Afip;
using SabioAPI.Services.Comprobantes;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.FacturacionQuincena;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public partial class FacturacionQuincenaService :
        ServiceErrorBase,
        IFacturacionQuincenaService
    {
        #region Dependencias

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ISabioDbContextFactory _dbContextFactory;
        private readonly ISistemaConfigService _sistemaConfigService;
        private readonly ICobrosPagosService _cobrosPagosService;
        private readonly IComprobantesContablesService _comprobantesContablesService;
        private readonly IUseCaseEventLogService _useCaseEventLogService;
        private readonly IReportesConDbContextService _reportesService;
        private readonly IPkSequenceService _pkSequenceService;
        private readonly IPreciosService _preciosService;
        private readonly IPercepcionesService _percepcionesService;
        private readonly IAfipFceObligacionService _fceObligacionService;

        public FacturacionQuincenaService(
            IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory sabioDbContextFactory,
            ISistemaConfigService sistemaConfigService,
            ICobrosPagosService cobrosPagosService,
            IComprobantesContablesService comprobantesContablesService,
            IUseCaseEventLogService useCaseEventLogService,
            IReportesConDbContextService reportesService,
            IPkSequenceService pkSequenceService,
            IPreciosService preciosService,
            IPercepcionesService percepcionesService,
            IAfipFceObligacionService fceObligacionService)
        {
            _httpContextAccessor = httpContextAccessor;
            _dbContextFactory = sabioDbContextFactory;
            _sistemaConfigService = sistemaConfigService;
            _cobrosPagosService = cobrosPagosService;
            _comprobantesContablesService = comprobantesContablesService;
            _useCaseEventLogService = useCaseEventLogService;
            _reportesService = reportesService;
            _pkSequenceService = pkSequenceService;
            _preciosService = preciosService;
            _percepcionesService = percepcionesService;
            _fceObligacionService = fceObligacionService;
        }
        #endregion Dependencias

        #region Constantes de negocio

        /// <summary>
        /// ORDERS.CODFOR = Cuenta Corriente. El cobro de un remito de plazo corriente es exigible: es
        /// la marca de crédito que NO admite el precomprobante FCP.
        /// </summary>
        private const short ForpagCtaCte = 2;
        /// <summary>ORDERS.LIBIVA = No asignado: el remito no discrimina IVA.</summary>
        private const short LibIvaNinguno = 3;
        /// <summary>Tamaño máximo de los IN generados; el motor limita las listas a 1000 elementos.</summary>
        private const int TopeIn = 400;

        #endregion Constantes de negocio

        #region Helpers privados

        /// <summary>Alias del usuario autenticado (en minúscula, tal como lo guarda el motor).</summary>
        private string Alias => _httpContextAccessor.HttpContext?.User?.Claims?
            .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant() ?? string.Empty;

        /// <summary>
        /// Numeric id of the caller, read from the "UserId" claim and narrowed to short.
        /// </summary>
        private short UserId => (short)FuncionesComunes.NNInt32(_httpContextAccessor.HttpContext?.User?.Claims?
            .FirstOrDefault(c => c.Type == "UserId")?.Value);

        /// <summary>
        /// Fills the response's error and returns false on the first failed check. Only the date
        /// parts are compared, so Desde equal to Hasta is a valid one-day range.
        /// </summary>
        private bool Validar(FacturacionQuincenaConsultaDTO filtro, ResponseModelDTO response)
        {
            // An empty alias means there is no authenticated user, because the context factory is
            // keyed by it.
            if (string.IsNullOrEmpty(Alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError(null);
                return false;
            }

            if (filtro.Desde.Date > filtro.Hasta.Date)
            {
                response.Success = false;
                response.Error = CreateParameterError("La fecha desde no puede ser posterior a la fecha hasta.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Lista de precios del remito con la regla del motor (ODT_RemitosPendientesAvisos.getLispreWF):
        /// la lista por obra manda; si la obra no tiene, y la cuenta pide obra (COMPA.PIDEOBRA = SI),
        /// usa la lista de la configuración LISXSINOBRA; sin nada, la del propio remito.
        /// </summary>
        private static short ListaDeLinea(int nroObra, Dictionary<int, short> listaObra, Dictionary<string, short> listaSinObra, string compro, short lispreRemito)
        {
            // A work site's list is used only when it is positive. A line with a work site whose
            // list is 0 skips the no-work-site list and falls back to the note's own list.
            if (nroObra > 0 && listaObra.TryGetValue(nroObra, out short deObra) && deObra > 0)
                return deObra;

            // The per-voucher list applies only to lines with no work site. For example, nroObra
            // 0, compro "R1" and listaSinObra["R1"] = 5 return 5.
            if (nroObra == 0 && !string.IsNullOrEmpty(compro) && listaSinObra.TryGetValue(compro, out short sinObra) && sinObra > 0)
                return sinObra;

            return lispreRemito;
        }

        /// <summary>
        /// Returns the LISXSINOBRA list only when the voucher's settings enable PIDEOBRA. A missing
        /// or non-numeric value gives 0, which ListaDeLinea treats as "no list".
        /// </summary>
        private static short ListaSinObra(string compor)
        {
            if (!ValorCompor(compor, "PIDEOBRA").Equals("SI", StringComparison.OrdinalIgnoreCase))
                return 0;

            if (!short.TryParse(ValorCompor(compor, "LISXSINOBRA"), out short lista))
                return 0;

            return lista;
        }

        /// <summary>
        /// Reads one key from a settings string of ';'-separated "KEY=VALUE" or bare "KEY" entries,
        /// ignoring case. "PIDEOBRA;LISXSINOBRA=5" gives "SI" for PIDEOBRA, "5" for LISXSINOBRA and
        /// "" for any other key.
        /// </summary>
        private static string ValorCompor(string compor, string codigo)
        {
            if (string.IsNullOrEmpty(compor))
                return "";

            foreach (string parte in compor.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int igual = parte.IndexOf('=');
                string clave = (igual < 0 ? parte : parte.Substring(0, igual)).Trim();
                if (clave.Equals(codigo, StringComparison.OrdinalIgnoreCase))
                {
                    // A bare key with no '=' counts as switched on and returns "SI".
                    if (igual >= 0)
                        return parte.Substring(igual + 1).Trim();

                    return "SI";
                }
            }

            return "";
        }

        /// <summary>
        /// Prices lines one price list at a time, so each list makes one batch of price calls for
        /// its distinct article codes. Lines with Lispre 0 are not touched.
        /// </summary>
        private async Task AsignarPreciosAsync(SabioDbContext.SabioDbContext db, List<Linea> lineas)
        {
            foreach (IGrouping<short, Linea> porLista in lineas.Where(l => l.Lispre > 0).GroupBy(l => l.Lispre))
            {
                List<string> codigos = porLista
                    .Select(l => l.CodArt.Trim())
                    .Where(c => c != "")
                    .Distinct()
                    .ToList();

                // A list whose lines all have blank article codes makes no price call.
                if (codigos.Count == 0)
                    continue;

                Dictionary<string, DatosBasePrecio> datosBase = await _preciosService.ObtenerDatosBasePreciosAsync(db, codigos);
                Dictionary<string, decimal> precios = await _preciosService.CalcularPreciosArticulosAsync(db, codigos, 4, porLista.Key, 1, DateTime.Now, datosBase);

                // Re-keys the result by trimmed code, ignoring case, so it matches the trimmed
                // CodArt of each line. When two keys collapse to the same code, the first one is
                // kept.
                Dictionary<string, decimal> preciosPorCodigo = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, decimal> precio in precios)
                {
                    string codigo = (precio.Key ?? "").Trim();
                    if (codigo != "" && !preciosPorCodigo.ContainsKey(codigo))
                        preciosPorCodigo[codigo] = precio.Value;
                }

                // A line whose article got no price is set to 0 instead of keeping an earlier
                // value.
                foreach (Linea linea in porLista)
                    linea.Precio = preciosPorCodigo.TryGetValue(linea.CodArt.Trim(), out decimal valor) ? valor : 0m;
            }
        }

        /// <summary>
        /// Renglones de los remitos del período (MOVNOCONTABLES/DETMOVNOCONART de los comprobantes de venta
        /// no contables que mueven stock). La cantera es el comprobante del remito; es acopio el remito que no
        /// es de cuenta corriente (ForpagCtaCte). Un renglón está aplicado si ya se descontó de una FCP
        /// (DETCONXNOCONXART, ORICON = 0) o no le queda saldo; sólo con VerTodos vienen los aplicados.
        /// </summary>
        private async Task<List<Linea>> CargarPendientesAsync(SabioDbContext.SabioDbContext db, FacturacionQuincenaConsultaDTO filtro,
            string cantera, int cuenta, int obra, bool porCuenta, bool porObra)
        {
            // The upper bound is exclusive and one day past Hasta, so every time of day on the
            // last date is included. Hasta 15th gives Fecha < 16th 00:00.
            DateTime desde = filtro.Desde.Date, hasta = filtro.Hasta.Date.AddDays(1);
            string codArt = (filtro.CodArt ?? "").Trim();
            // Only non-accounting vouchers that move stock count as delivery notes.
            var remitos = db.Comprobantes.AsNoTracking().Where(c => c.Tabla == "MOVNOCONTABLES" && c.Tipo == 1 && c.Afestk);
            // One row per note line, restricted to notes that are not cancelled. A null cantera
            // means every voucher, and an empty article code means every article.
            var filas = await (from m in db.Movnocontables.AsNoTracking()
                               join k in remitos on m.Compro equals k.Codigo
                               join d in db.Detmovnoconart.AsNoTracking() on m.Numint equals d.Numero
                               join c in db.Cuentas.AsNoTracking() on m.Ctacte equals c.Numint
                               where m.Fecanu == null && m.Fecha >= desde && m.Fecha < hasta
                                  && (cantera == null || m.Compro == cantera) && (!porCuenta || m.Ctacte == cuenta)
                                  && (codArt == "" || d.Codart == codArt)
                               select new
                               {
                                   m.Numint, m.Compro, m.Nrocom, m.Fecha, m.Ctacte, c.Nombre, m.Forpag, m.Lispre, m.Vended, m.Deposi,
                                   CanteraNombre = k.Descri, k.Libiva, Det = d.Numint, d.Codart, d.Descri, Cantid = d.Cantid ?? 0,
                                   Iva = d.Iva ?? 0, Descue = d.Descue ?? 0, d.Cencos
                               }).ToListAsync();

            // Links each note to its work site through Movobras. The distinct note ids go through
            // EnLotesAsync, and when a note has several work sites the first one is kept.
            var obras = (await EnLotesAsync(filas.Select(f => f.Numint).Distinct().ToList(), ids =>
                    (from o in db.Movobras.AsNoTracking()
                     join b in db.Obras.AsNoTracking() on o.Numobr equals b.Numint
                     where ids.Contains(o.Nummov)
                     select new { o.Nummov, o.Numobr, b.Descri, b.Lispre }).ToListAsync()))
                .GroupBy(o => o.Nummov).ToDictionary(g => g.Key, g => g.First());
            // Each work site's price list, with a null list mapped to 0.
            Dictionary<int, short> listaObra = obras.Values.GroupBy(o => o.Numobr).ToDictionary(g => g.Key, g => g.First().Lispre ?? (short)0);
            Dictionary<string, short> listaSinObra = await ListasPorComprobanteAsync(db, filas.Select(f => f.Compro));

            // The balances and applications are keyed by note-line id (Det), not by note.
            List<int> dets = filas.Select(f => f.Det).Distinct().ToList();
            // Earlier applications of each line to accounting entries, joined to the entry's
            // voucher and number so they can be shown.
            var aplicaciones = (await EnLotesAsync(dets, ids =>
                    (from x in db.Detconxnoconxart.AsNoTracking()
                     join m in db.Movcontables.AsNoTracking() on x.Asient equals m.Asient
                     where ids.Contains(x.Numint)
                     select new { x.Numint, x.Asient, x.Oricon, m.Compro, m.Nrocom }).ToListAsync()))
                .ToLookup(a => a.Numint);
            // When the filter is an invoicing request, its ComproFac voucher is passed to the
            // balance rule. For a plain query it is CodigoCompro of null.
            Dictionary<int, decimal> saldos = await SaldoOrigenReglaHelper.SaldosNoContablesAsync(db, dets,
                CodigoCompro((filtro as FacturacionQuincenaFacturarDTO)?.ComproFac));

            // A remito whose voucher does not itemise VAT carries no rate; the article's rate is used.
            List<string> sinIva = filas.Where(f => f.Libiva == LibIvaNinguno).Select(f => (f.Codart ?? "").Trim()).Distinct().ToList();
            // The article's VAT rate, keyed by trimmed code ignoring case. An article that is not
            // found, or has a null rate, gives 0.
            Dictionary<string, decimal> ivaArticulo = sinIva.Count == 0 ? new() : (await db.Articulos.AsNoTracking()
                    .Where(a => sinIva.Contains(a.Codigo)).Select(a => new { a.Codigo, a.Iva }).ToListAsync())
                .GroupBy(a => a.Codigo.Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Iva ?? 0m, StringComparer.OrdinalIgnoreCase);

            List<Linea> lineas = new List<Linea>();
            foreach (var f in filas)
            {
                // The work-site filter runs here, in memory, because the work site comes from the
                // Movobras lookup and not from the main query.
                var ob = obras.GetValueOrDefault(f.Numint);
                int nroObra = ob?.Numobr ?? 0;
                if (porObra && nroObra != obra)
                    continue;
                // A line with no computed balance keeps its full original quantity as pending.
                decimal saldo = saldos.GetValueOrDefault(f.Det, f.Cantid);
                // A line counts as applied if any application has Oricon 0, or its balance is at
                // or below Tolerancia.
                bool aplicado = aplicaciones[f.Det].Any(a => a.Oricon == 0) || saldo <= Tolerancia;
                if (aplicado && !filtro.VerTodos)
                    continue;
                string compro = (f.Compro ?? "").Trim(), nrocom = (f.Nrocom ?? "").Trim();
                // Applied lines carry 0 quantity and balance but keep CantidadOriginal for
                // display. A note that is not current account (ForpagCtaCte) is treated as a
                // stockpile (acopio).
                Linea linea = new Linea
                {
                    Remito = f.Numint, Fecha = f.Fecha, NroRemito = NroMostrar(nrocom), Nrocom = nrocom,
                    Cuenta = f.Ctacte, Cliente = (f.Nombre ?? "").Trim(), Obra = nroObra, ObraNombre = (ob?.Descri ?? "").Trim(),
                    EsAcopio = f.Forpag != ForpagCtaCte, Cantera = compro, CanteraNombre = (f.CanteraNombre ?? "").Trim(),
                    CodArt = f.Codart ?? "", Descripcion = (f.Descri ?? "").Trim(), Det = f.Det,
                    Cantidad = aplicado ? 0m : saldo, Saldo = aplicado ? 0m : saldo, Aplicado = aplicado, CantidadOriginal = f.Cantid,
                    Iva = f.Libiva == LibIvaNinguno ? ivaArticulo.GetValueOrDefault((f.Codart ?? "").Trim()) : f.Iva,
                    Descue = f.Descue, Cencos = f.Cencos, Deposito = f.Deposi, Vendedor = f.Vended,
                    Lispre = ListaDeLinea(nroObra, listaObra, listaSinObra, compro, f.Lispre),
                    Articulo = CodArt(f.Codart), Comproasoc = compro, Sitioaso = nrocom, Control = f.Det.ToString(),
                };
                // Every application of the line is listed, including those with Oricon other than
                // 0 that did not mark it as applied.
                linea.Aplicaciones.AddRange(aplicaciones[f.Det].Select(a => new FacturacionQuincenaAplicacionDTO
                {
                    Asiento = a.Asient, Comprobante = ((a.Compro ?? "").Trim() + " " + NroMostrar(a.Nrocom)).Trim()
                }));
                lineas.Add(linea);
            }

            // Prices are set only after every line has its resolved Lispre, because
            // AsignarPreciosAsync groups by it.
            await AsignarPreciosAsync(db, lineas);
            return lineas;
        }

        /// <summary>
        /// Group key of voucher, account and work site, for example "R1|1234|0" for a line without
        /// a work site. ConsultarAsync builds its group lookup with the same key, so the two must
        /// stay in step.
        /// </summary>
        private static string ClaveGrupo(Linea l)
        {
            return l.Cantera + "|" + l.Cuenta.ToString() + "|" + l.Obra.ToString();
        }

        /// <summary>
        /// The first line of each group supplies the names and the acopio flag. Cantidad adds the
        /// original quantity of applied lines and the pending quantity of the others, while Saldo
        /// adds only the pending balances.
        /// </summary>
        private static List<FacturacionQuincenaGrupoDTO> Agrupar(List<Linea> lineas)
        {
            return lineas
                .GroupBy(ClaveGrupo)
                .Select(g =>
                {
                    Linea primera = g.First();
                    return new FacturacionQuincenaGrupoDTO
                    {
                        Clave = g.Key,
                        Cantera = primera.Cantera,
                        CanteraNombre = primera.CanteraNombre,
                        Cuenta = primera.Cuenta,
                        Cliente = primera.Cliente,
                        Obra = primera.Obra,
                        ObraNombre = primera.Obra > 0 ? primera.ObraNombre : "Sin obra",
                        Remitos = g.Select(x => x.Remito).Distinct().Count(),
                        Cantidad = g.Sum(x => x.Aplicado ? x.CantidadOriginal : x.Cantidad),
                        Saldo = g.Sum(x => x.Saldo),
                        EsAcopio = primera.EsAcopio
                    };
                })
                .OrderBy(g => g.Cantera)
                .ThenBy(g => g.Cliente)
                .ThenBy(g => g.ObraNombre)
                .ToList();
        }

        /// <summary>
        /// Builds the purchase-order lookup with Cuenta as the id and the trimmed Nombre as the
        /// label.
        /// </summary>
        private async Task<List<FacturacionQuincenaLookupsDTO>> ObtenerComprasAsync()
        {
            await using (SabioDbContext.SabioDbContext db = _dbContextFactory.CreateDbContext(Alias))
            {
                SabioController sabioController = new SabioController(_httpContextAccessor, _dbContextFactory);

                FiltroComboDinamicoDTO<PurchaseOrders> filtro = new FiltroComboDinamicoDTO<PurchaseOrders>();
                filtro.ColumnaId = nameof(PurchaseOrders.Cuenta);
                filtro.ColumnaLabel = new List<Func<PurchaseOrders, object>>() { x=>x.Nombre.Trim() }; 
                var lookup = await sabioController.ObtenerListaLookUp(filtro);

                return  lookup.ToList();
            }
        }

        #endregion Helpers privados

        #region IFacturacionQuincenaService

        /// <summary> En este caso dejo asincronico el metodo y espero asincronico
        /// con contexto que (No seria necesario) asi contorlo ese uso de memoria.
        /// </summary>
        public async Task<FacturacionQuincenaLookupsResponse> ObtenerLookupsAsync()
        {
            // Only the purchase-order list is filled in the response.
            FacturacionQuincenaLookupsResponse respuesta = new FacturacionQuincenaLookupsResponse() { 
            compras = await ObtenerComprasAsync(),
                };
            return respuesta;
        }

        public async Task<FacturacionQuincenaConsultaResponse> ConsultarAsync(FacturacionQuincenaConsultaDTO filtro)
        {
            FacturacionQuincenaConsultaResponse response = new FacturacionQuincenaConsultaResponse();
            if (!Validar(filtro, response))
                return response;

            try
            {
                using (SabioDbContext.SabioDbContext db = _dbContextFactory.CreateDbContext(Alias))
                {
                    // With no cantera, all vouchers are loaded. The account and work-site filters
                    // apply only when their value is positive.
                    List<Linea> lineas = await CargarPendientesAsync(db, filtro, null, filtro.Cuenta, filtro.Obra, filtro.Cuenta > 0, filtro.Obra > 0);
                    List<FacturacionQuincenaGrupoDTO> grupos = Agrupar(lineas);
                    // Stockpile balances are returned per work site and are used below to choose
                    // each acopio group's FCP.
                    Dictionary<int, List<SaldoAcopio>> saldosAcopio = await MarcarAcopioAsync(db, grupos, CodigoOcc(filtro.CodOcc));
                    Dictionary<string, List<Linea>> lineasPorGrupo = lineas
                        .GroupBy(ClaveGrupo)
                        .ToDictionary(g => g.Key, g => g.ToList());

                    foreach (FacturacionQuincenaGrupoDTO grupo in grupos)
                    {
                        // Both this lookup and Agrupar use ClaveGrupo over the same lines, so
                        // every group's key is present.
                        List<Linea> lineasGrupo = lineasPorGrupo[grupo.Clave];
                        // Only acopio groups get an FCP. Current-account groups are evaluated with
                        // none.
                        Fcp fcp = grupo.EsAcopio ? ElegirFcp(saldosAcopio.GetValueOrDefault(grupo.Obra), 0, false) : null;
                        // Evaluar runs on the group's lines before Resumir summarises them, and
                        // CopiarResumen then writes that summary into the group entry.
                        Evaluar(lineasGrupo, grupo.EsAcopio, fcp);
                        CopiarResumen(Resumir(lineasGrupo, grupo.EsAcopio, fcp), grupo);
                    }

                    response.Grupos = grupos;
                    return response;
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and turned into a 500 error in the response instead of
                // being rethrown.
                MyLogger.logger.Error(ex, "Error en FacturacionQuincena.ConsultarAsync");
                response.Success = false;
                response.Error = CreateGenericError("No se pudieron consultar los remitos pendientes.", ex, 500);
                return response;
            }
        }

        public async Task<FacturacionQuincenaDetalleResponse> ConsultarDetalleAsync(FacturacionQuincenaDetalleDTO filtro)
        {
            FacturacionQuincenaDetalleResponse response = new FacturacionQuincenaDetalleResponse();
            if (!Validar(filtro, response))
                return response;

            // A detail always belongs to a single group, so the voucher is required.
            if (string.IsNullOrWhiteSpace(filtro.Cantera))
            {
                response.Success = false;
                response.Error = CreateParameterError("Falta la cantera del grupo.");
                return response;
            }

            try
            {
                using (SabioDbContext.SabioDbContext db = _dbContextFactory.CreateDbContext(Alias))
                {
                    // The account and work-site filters are always on here, so Cuenta 0 or Obra 0
                    // matches only lines whose value is 0. For example, Obra 0 returns lines
                    // without a work site.
                    List<Linea> lineas = await CargarPendientesAsync(db, filtro, filtro.Cantera.Trim(), filtro.Cuenta, filtro.Obra, true, true);
                    // The acopio flag is taken from the first line, since all lines in a group
                    // share it. No lines means not acopio.
                    bool esAcopio = lineas.Count > 0 && lineas[0].EsAcopio;
                    Fcp fcp = null;

                    if (esAcopio)
                    {
                        Dictionary<int, List<SaldoAcopio>> saldosAcopio = await SaldosAcopioAsync(db, new List<int> { lineas[0].Obra }, CodigoOcc(filtro.CodOcc));
                        // Unlike the grouped query, this call passes the entry the caller chose in
                        // AsientoAcopio.
                        fcp = ElegirFcp(saldosAcopio.GetValueOrDefault(lineas[0].Obra), filtro.AsientoAcopio, false);
                    }

                    Evaluar(lineas, esAcopio, fcp);
                    response.Resumen = Resumir(lineas, esAcopio, fcp);

                    (string saldoOrigen, List<FacturacionQuincenaSaldoArticuloDTO> saldosArticulo) =
                        await SaldosPorArticuloAsync(db, lineas, esAcopio, fcp, CodigoOcc(filtro.CodOcc));
                    response.SaldoOrigen = saldoOrigen;
                    response.SaldosArticulo = saldosArticulo;

                    // Lines are sorted by date, then note number, then article. Applied lines show
                    // their original quantity.
                    response.Lineas = lineas
                        .OrderBy(l => l.Fecha)
                        .ThenBy(l => l.NroRemito)
                        .ThenBy(l => l.CodArt)
                        .Select(l => new FacturacionQuincenaLineaDTO
                        {
                            Remito = l.Remito,
                            NroRemito = l.NroRemito,
                            Fecha = l.Fecha,
                            CodArt = l.CodArt,
                            Descripcion = l.Descripcion,
                            Cantidad = l.Aplicado ? l.CantidadOriginal : l.Cantidad,
                            Saldo = l.Saldo,
                            Aplicado = l.Aplicado,
                            Aplicaciones = l.Aplicaciones,
                            Precio = l.Precio,
                            Estado = l.Estado,
                            Aplicable = l.Aplicable,
                            Pendiente = l.Aplicado ? 0m : l.Cantidad - l.Aplicable,
                            Motivo = l.Motivo
                        })
                        .ToList();

                    return response;
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en FacturacionQuincena.ConsultarDetalleAsync");
                response.Success = false;
                response.Error = CreateGenericError("No se pudo abrir el detalle del grupo.", ex, 500);
                return response;
            }
        }
        #endregion IFacturacionQuincenaService
    }
}
