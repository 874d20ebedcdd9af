/*
 * Cash-register operations for the cajas use case. It books the entry that carries a previous
 * shift's cash into a new shift, prints the filtered cash detail and stored exports, and records a
 * bulk collection of invoices. A bulk collection runs in a fixed order on one context. It
 * validates the request, reads the pending invoices and rebuilds the operation, then checks that
 * the payment methods balance. It records the journal entry, applies it to the invoices, and
 * deletes the entry if an invoice exceeds its balance. It then scales applications by advance
 * payments and builds the response. Entries get their number from the sequence service before
 * insertion, and each step persists with its own SaveChangesAsync.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Reportes;
using QuataTia.DTOs.Tesoreria;
using System.Data;
using SabioDbContext;
using static SabioAPI.Services.Domain.CajasService;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Caso de uso "Cajas": movimientos, cobros, detalle y exportaciones de caja.
    /// </summary>
    public partial class CajasService
        : ServiceErrorBase, ICajasService
    {
        /// <summary>
        /// Books the entry that moves the previous shift's cash into the new shift through the
        /// exchange account. Each destination account of a currency takes that currency's closing
        /// balance from the previous shift. CrearLineasTraspaso turns destinations and cash rows
        /// into lines. Nothing is written when there are no lines. Otherwise the header and its
        /// link to the new shift are saved first, and the detail lines are saved in a second
        /// SaveChangesAsync.
        /// </summary>
        private async Task GrabarIngresoDeCambioAsync(SabioDbContext.SabioDbContext db,
            string alias, SabioDbContext.MovcajasModel anterior, short nroCaja,
            int nroTurnoNuevo, short usuario, bool esPresup)
        {
            // Cuenta contable "de cambio" (PARAMETROS.Memo1).
            Dictionary<string, SabioDbContext.ParametrosModel> p = await _sistemaConfigService.GetParametrosAsync(alias);
            // A missing key and a blank Memo1 both raise the same business exception, so Memo1 is
            // never null when trimmed below.
            if (!p.TryGetValue(ParamContCaja, out var pc) || string.IsNullOrWhiteSpace(pc.Memo1))
                throw new CajasNegocioException("El parámetro para control de cajas no se encuentra configurado correctamente.");
            var ctaCambio = pc.Memo1.Trim();
            // The exchange account must exist in the chart of accounts; its description becomes
            // the label of the exchange lines.
            SabioDbContext.PlancuentasModel? plan = await db.Plancuentas.AsNoTracking()
                .FirstOrDefaultAsync(p => p.Cuenta == ctaCambio);
            if (plan is null)
                throw new CajasNegocioException("No se pudo validar la cuenta de cambio especificada.");

            var dest = await ConsultarCtasDestinoAsync(db, nroCaja);
            // Reads the cash per currency of the previous shift, identified by its movement and
            // register numbers; the last three flags follow esPresup.
            var ec = await ConsultarEfectivoPorTurnoAsync(db, anterior.Nromov, anterior.Nrocaj,
                !esPresup, esPresup, false);

            List<EfectivoCaja> efectivos = new List<EfectivoCaja>();
            foreach (var fila in ec)
            {
                // Currencies 1 and 2 have their own columns and any other code uses the Cotras
                // pair; esPresup picks the x2 columns and null counts as 0. Example: Moneda 2,
                // esPresup false, Cmone2 = 150 gives saldoAnterior 150.
                decimal saldoAnterior = fila.Moneda switch
                {
                    1 => esPresup ? anterior.Cmone1x2 ?? 0 : anterior.Cmone1 ?? 0,
                    2 => esPresup ? anterior.Cmone2x2 ?? 0 : anterior.Cmone2 ?? 0,
                    _ => esPresup ? anterior.Cotrasx2 ?? 0 : anterior.Cotras ?? 0,
                };
                // Overwrites Monto on every destination of this currency; destinations of
                // currencies with no cash row keep the Monto they came with.
                foreach (var d in dest.Where(x => x.Moneda == fila.Moneda))
                    d.Monto = saldoAnterior;
                efectivos.Add(new EfectivoCaja(ctaCambio, plan.Descri ?? string.Empty, fila.Moneda, fila.Total, saldoAnterior));
            }

            // Only the destinations and the cash rows feed the lines here; both extra list
            // arguments are empty.
            var lineas = CrearLineasTraspaso(dest, efectivos,
                new List<CajasTraspasoLineaDTO>(), new List<CajasTraspasoLineaDTO>());
            // Returning here happens before any sequence number is taken or any row is added.
            if (lineas.Count == 0) return;

            // Sign rule: a positive Debe counts as debit and a negative Debe as credit; when Debe
            // is 0, a positive Haber is credit and a negative one debit. Example: Debe -30 adds 30
            // to totHaber.
            decimal totDebe = Math.Round(lineas.Sum(l =>
                l.Debe != 0 ? (l.Debe > 0 ? Math.Abs(l.Debe) : 0) : (l.Haber > 0 ? 0 : Math.Abs(l.Haber))), 2);
            decimal totHaber = Math.Round(lineas.Sum(l =>
                l.Debe != 0 ? (l.Debe > 0 ? 0 : Math.Abs(l.Debe)) : (l.Haber > 0 ? Math.Abs(l.Haber) : 0)), 2);
            // Both totals are rounded to 2 decimals before comparing, and an unbalanced set throws
            // before anything is added to the context.
            if (totDebe != totHaber)
                throw new CajasNegocioException("Asiento desbalanceado.");

            short responsable = GetUsuarioInterno();
            int numAsi = await _pkSequenceService.GetNextAsync<SabioDbContext.AsientosModel>(db);
            // The branch comes from the internal user's Deposi; no user row yields 0, which
            // becomes branch 1.
            short deposiAg = await db.Usuarios.AsNoTracking()
                .Where(u => u.Numero == responsable)
                .Select(u => u.Deposi)
                .FirstOrDefaultAsync();
            short ag = deposiAg;
            if (ag == 0) ag = 1;

            db.Asientos.Add(new SabioDbContext.AsientosModel
            {
                Numero = numAsi,
                Fecha = DateTime.Today,
                Concep = "Ingreso de cambio",
                Tipo = (short)1,
                Oculta = false,
                Deposi = ag,
                Asidep = ag,
                Asinum = numAsi,
                Respon = responsable,
                Unineg = (short)1,
                Fecing = DateTime.Now,
                Hora = DateTime.Now.TimeOfDay,
                Presup = esPresup,
                Subtip = (short)0,
            });
            // The entry is linked to the new shift, not to the previous one it reads balances
            // from.
            db.Asixcaja.Add(new SabioDbContext.AsixcajaModel { Asient = numAsi, Nromov = nroTurnoNuevo });
            // The header and its shift link are saved on their own before any detail line is
            // added.
            await db.SaveChangesAsync();

            // Lines are numbered from 1 in the order CrearLineasTraspaso returned them.
            short reglon = 0;
            var tasas = new Dictionary<short, decimal>();
            foreach (var l in lineas)
            {
                // Same sign rule as the totals above, so each line's D or H matches how it was
                // counted in totDebe and totHaber.
                string tipo = l.Debe != 0 ? (l.Debe > 0 ? "D" : "H") : (l.Haber > 0 ? "H" : "D");
                decimal monto = l.Debe != 0 ? Math.Abs(l.Debe) : Math.Abs(l.Haber);
                reglon++;
                db.Detasientos.Add(new SabioDbContext.DetasientosModel
                {
                    Numero = numAsi,
                    Reglon = reglon,
                    Cuenta = Truncar(l.Cuenta, 12),
                    Cencos = 1,
                    Monto = monto,
                    Tipo = tipo,
                    Tasa = await TasaRenglonCajaAsync(db, l, tasas),
                    Observ = Truncar(l.Descri, 50),
                });
            }
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Null or empty gives an empty string; longer text is cut to max characters, for example
        /// ("abcdef", 3) gives "abc".
        /// </summary>
        private static string Truncar(string? texto, int max)
        {
            if (string.IsNullOrEmpty(texto)) return string.Empty;
            return texto.Length <= max ? texto : texto.Substring(0, max);
        }

        private static async Task<decimal> TasaRenglonCajaAsync(SabioDbContext.SabioDbContext db,
            LineaTraspaso linea, Dictionary<short, decimal> tasas)
        {
            // Only cash-account lines (CtaCaj 1) in a currency above 1 get a quoted rate; every
            // other line is recorded at rate 1.
            if (linea.CtaCaj != 1 || linea.Moneda <= 1) return 1m;
            if (!tasas.TryGetValue(linea.Moneda, out decimal vigente))
            {
                vigente = await ObtenerTasaAsync(db, linea.Moneda, DateTime.Today);
                tasas[linea.Moneda] = vigente;
            }
            return vigente;
        }

        /// <summary>
        /// Finds the latest quote of moneda against currency 1 on or before the day. When that is
        /// missing or 0, it inverts the latest quote of currency 1 against moneda. Example: no
        /// direct quote and an inverse of 0.0025 gives 400. Currency 1 or lower returns 1 without
        /// querying.
        /// </summary>
        internal static async Task<decimal> ObtenerTasaAsync(SabioDbContext.SabioDbContext db, short moneda, DateTime fecha)
        {
            if (moneda <= 1) return 1m;
            // Comparing against the date alone lets quotes dated any time of that day count.
            DateTime dia = fecha.Date;
            decimal vigente = await db.Cotizaciones.AsNoTracking()
                .Where(c => c.Moneda == moneda && c.Respec == 1 && c.Fecha <= dia)
                .OrderByDescending(c => c.Fecha)
                .Select(c => (decimal?)c.Tasa)
                .FirstOrDefaultAsync() ?? 0m;
            // A stored rate of 0 is treated the same as no quote.
            if (vigente == 0)
            {
                decimal inversa = await db.Cotizaciones.AsNoTracking()
                    .Where(c => c.Moneda == 1 && c.Respec == moneda && c.Fecha <= dia)
                    .OrderByDescending(c => c.Fecha)
                    .Select(c => (decimal?)c.Tasa)
                    .FirstOrDefaultAsync() ?? 0m;
                if (inversa != 0) vigente = 1 / inversa;
            }
            // With neither a direct nor an inverse quote, the result is 1 instead of 0.
            return vigente == 0 ? 1m : vigente;
        }

        public async Task<ReporteArchivoDTO> ImprimirDetalleAsync(CajasImprimirDetalleRequestDTO request)
        {
            // Mismo filtro/orden que la grilla: el contenido del archivo coincide
            // con lo que el operador ve en pantalla antes de imprimir.
            CajasDetalleConsultaDTO consulta = await ConsultarDetalleAsync(
                request.Filtros ?? new CajasDetalleFiltrosDTO());
            // A failed query is passed through with its own error and the same base file name.
            if (!consulta.Success)
                return new ReporteArchivoDTO { Success = false, Error = consulta.Error, NombreArchivo = "detalle-caja" };

            // Filas (DataTable) + metadata de columnas, título y filtros se pasan
            // al renderizado tabular de reportes.
            DataTable dt = new DataTable("dt");
            // The table always carries all ten amount columns; the column list below decides which
            // of them are printed.
            dt.Columns.Add("FECHA", typeof(DateTime));
            dt.Columns.Add("CONCEP", typeof(string));
            dt.Columns.Add("MONE_1", typeof(decimal));
            dt.Columns.Add("MONE_2", typeof(decimal));
            dt.Columns.Add("OTRAS", typeof(decimal));
            dt.Columns.Add("CHEQUE", typeof(decimal));
            dt.Columns.Add("TARCRE", typeof(decimal));
            dt.Columns.Add("TRAFIN", typeof(decimal));
            dt.Columns.Add("CTACTE", typeof(decimal));
            dt.Columns.Add("CHEPRO", typeof(decimal));
            foreach (CajasDetalleFilaDTO f in consulta.Filas)
                dt.Rows.Add(f.Fecha, f.Concepto, f.Mone1, f.Mone2, f.Otras, f.Cheque, f.TarCre, f.TraFin, f.CtaCte, f.ChePro);

            // Uses the same default as the query call, so column hiding matches the rows actually
            // fetched.
            CajasDetalleFiltrosDTO fil = request.Filtros ?? new CajasDetalleFiltrosDTO();
            List<ColumnaReporteTabular> cols = new List<ColumnaReporteTabular>
            {
                new ColumnaReporteTabular { Nombre = "FECHA", Etiqueta = "Fecha", Ancho = 8, Formato = "dd/MM/yyyy", NoSumar = true },
                new ColumnaReporteTabular { Nombre = "CONCEP", Etiqueta = "Concepto", Ancho = 22 },
                new ColumnaReporteTabular { Nombre = "MONE_1", Etiqueta = consulta.NombreMoneda1, Ancho = 8, Formato = "c" },
            };
            // A Sin* flag of 0 shows its column and any other value hides it; cheques, cards and
            // transfers are never hidden.
            if (fil.SinMone2 == 0) cols.Add(new ColumnaReporteTabular { Nombre = "MONE_2", Etiqueta = consulta.NombreMoneda2, Ancho = 8, Formato = "c" });
            if (fil.SinOtras == 0) cols.Add(new ColumnaReporteTabular { Nombre = "OTRAS", Etiqueta = "Otras", Ancho = 7, Formato = "c" });
            cols.Add(new ColumnaReporteTabular { Nombre = "CHEQUE", Etiqueta = "Cheques", Ancho = 8, Formato = "c" });
            cols.Add(new ColumnaReporteTabular { Nombre = "TARCRE", Etiqueta = "Tarjetas", Ancho = 8, Formato = "c" });
            cols.Add(new ColumnaReporteTabular { Nombre = "TRAFIN", Etiqueta = "Transf.", Ancho = 8, Formato = "c" });
            if (fil.SinCtaCte == 0) cols.Add(new ColumnaReporteTabular { Nombre = "CTACTE", Etiqueta = "Cta.Cte.", Ancho = 8, Formato = "c" });
            if (fil.SinPropios == 0) cols.Add(new ColumnaReporteTabular { Nombre = "CHEPRO", Etiqueta = "Propios", Ancho = 7, Formato = "c" });

            CajasTurnoFilaDTO? turno = consulta.Turno;
            // Empty when the query returned no shift; the closing part is added only when Cierre
            // has text.
            string subtitulo = turno == null ? string.Empty :
                "Cajero: " + turno.NomUsu + " | Abierta: " + turno.Apertura +
                (string.IsNullOrEmpty(turno.Cierre) ? string.Empty : " | Cerrada: " + turno.Cierre);
            List<KeyValuePair<string, string>> filtrosTexto = new List<KeyValuePair<string, string>>();
            // Balance lines appear only when requested and rows exist. Saldo Inicial passes no
            // shift totals, so only the opening amounts count, while Saldo Final adds the shift
            // totals to them.
            if (fil.CalcularSaldosIniciales && consulta.Filas.Count > 0)
            {
                CajasTurnoTotalesDTO saldos = consulta.SaldosIniciales ?? new CajasTurnoTotalesDTO();
                CajasTurnoTotalesDTO delTurno = consulta.Totales ?? new CajasTurnoTotalesDTO();
                filtrosTexto.Add(new KeyValuePair<string, string>("Saldo Inicial", TextoSaldos(saldos, null, consulta, fil)));
                filtrosTexto.Add(new KeyValuePair<string, string>("Saldo Final", TextoSaldos(saldos, delTurno, consulta, fil)));
            }

            // A blank format falls back to pdf; the file base name is always "detalle-caja".
            return await _reportesSistemaService.RenderizarTabularAsync(dt, cols,
                new OpcionesReporteTabular
                {
                    Titulo = turno == null ? "Detalle de Cajas" : "Detalle de la Caja: " + turno.NomCaj,
                    Subtitulo = subtitulo,
                    Filtros = filtrosTexto,
                    Apaisada = false,
                    FontSize = 7f,
                },
                string.IsNullOrWhiteSpace(request.Formato) ? "pdf" : request.Formato,
                "detalle-caja");
        }


        // Duración del caché en memoria.
        private static readonly TimeSpan CatalogoCache = TimeSpan.FromMinutes(1);

        // Texto de una línea de importes (iniciales + de turno) para el
        // encabezado del reporte, respetando los mismos filtros de columna
        // que se aplicaron al listado.
        private static string TextoSaldos(CajasTurnoTotalesDTO saldos, CajasTurnoTotalesDTO? turno, CajasDetalleConsultaDTO consulta, CajasDetalleFiltrosDTO filtros)
        {
            // Adds the opening amount and the shift amount and formats the result with two
            // decimals in CulturaAr; a null shift contributes 0.
            string Importe(decimal inicial, decimal delTurno) => (inicial + delTurno).ToString("N2", CulturaAr);
            // Parts follow the same order and the same Sin* rules as the printed columns;
            // transfers read the Tranfe field.
            List<string> partes = new List<string>
            {
                consulta.NombreMoneda1 + " " + Importe(saldos.Mone1, turno?.Mone1 ?? 0),
            };
            if (filtros.SinMone2 == 0) partes.Add(consulta.NombreMoneda2 + " " + Importe(saldos.Mone2, turno?.Mone2 ?? 0));
            if (filtros.SinOtras == 0) partes.Add("Otras " + Importe(saldos.Otras, turno?.Otras ?? 0));
            partes.Add("Cheques " + Importe(saldos.Cheque, turno?.Cheque ?? 0));
            partes.Add("Tarjetas " + Importe(saldos.TarCre, turno?.TarCre ?? 0));
            partes.Add("Transf. " + Importe(saldos.Tranfe, turno?.Tranfe ?? 0));
            if (filtros.SinCtaCte == 0) partes.Add("Cta.Cte. " + Importe(saldos.CtaCte, turno?.CtaCte ?? 0));
            if (filtros.SinPropios == 0) partes.Add("Propios " + Importe(saldos.ChePro, turno?.ChePro ?? 0));
            return string.Join(" | ", partes);
        }

        /// <summary>Formatea una fecha junto con su hora (dd/MM/yyyy HH:mm).</summary>
        internal static string FormatearFechaHora(DateTime? fecha, TimeSpan? hora) =>
            fecha.HasValue ? (fecha.Value.Date + (hora ?? TimeSpan.Zero)).ToString("dd/MM/yyyy HH:mm", CulturaAr) : string.Empty;

        /// <summary>
        /// Every failure, including exceptions, ends as Success false with an error in the
        /// response, and nothing is thrown to the caller. Context and filter checks run before any
        /// database work.
        /// </summary>
        public async Task<CajasCobrarMasivoResponseDTO> CobrarMasivoAsync(CajasCobrarMasivoRequestDTO request)
        {
            CajasCobrarMasivoResponseDTO respuesta = new() { Cajas = new CajasInicialDTO() };

            string alias = GetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                respuesta.Success = false;
                respuesta.Error = CreateUnauthorizedError("No se pudo identificar la empresa activa.");
                return respuesta;
            }

            if (request.Filtros is null)
            {
                respuesta.Success = false;
                respuesta.Error = CreateParameterError("Cargue los parámetros de caja antes de cobrar.");
                return respuesta;
            }

            CajasFiltrosDTO filtros = request.Filtros;
            // A missing operation becomes an empty one, which is later rejected for having no
            // payment lines.
            CajasOperacionDTO operacion = request.Operacion ?? new CajasOperacionDTO();

            try
            {
                // The context is disposed when the outer try ends, and the inner finally also
                // closes its connection on every exit, early returns included.
                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                try
                {
                    // Zero numbers are dropped and duplicates are kept. Each invoice starts
                    // pending with no amount until the lookup below fills it.
                    List<FacturaACobrar> facturas = [.. request.Asientos
                        .Select(nro => new FacturaACobrar { Nro = nro, PendienteACobrar = true })
                        .Where(f => f.Nro != 0)];
                    if (facturas.Count == 0)
                    {
                        respuesta.Success = false;
                        respuesta.Error = CreateParameterError("No hay facturas seleccionadas para cobrar.");
                        return respuesta;
                    }

                    var pendientes = await LeerFacturasACobrarAsync(db, filtros.Turno,
                        facturas.Select(f => f.Nro).ToList());
                    foreach (FacturaACobrar f in facturas)
                    {
                        // Only MontoACobrar is copied from the lookup; a number with no pending
                        // data keeps its default amount.
                        if (pendientes.TryGetValue(f.Nro, out FacturaACobrar? src) && src != null)
                            f.MontoACobrar = src.MontoACobrar;
                    }

                    // Throws CajasNegocioException when the register has no open shift, which the
                    // outer catch reports as a parameter error.
                    TraspasoCajasOperacionDTO op = await ReconstruirOperacionAsync(db, filtros, operacion);
                    if (op.Renglones.Count == 0)
                    {
                        respuesta.Success = false;
                        respuesta.Error = CreateParameterError("Indique el efectivo o medios de cobro a registrar.");
                        return respuesta;
                    }
                    // Any nonzero difference between the operation total and its methods is
                    // rejected. Example: total 500 paid with 300 and 200 gives 0 and passes.
                    if (op.Diferencia != 0)
                    {
                        respuesta.Success = false;
                        respuesta.Error = CreateParameterError("Los medios de cobro no balancean con las facturas seleccionadas.");
                        return respuesta;
                    }

                    // A Presup filter of 0 selects the x2 columns in the queries and writes below.
                    bool esPresup = filtros.Presup == 0;
                    // Distinct nonzero Cliente values of the list; when there are none, the
                    // due-date query is skipped and the list is empty.
                    var clientesPend = facturas.Select(f => f.Cliente).Where(c => c != 0).Distinct().ToList();
                    // Open due dates with a nonzero balance and a nonzero amount in the selected
                    // column, ordered by client, due date and entry; Saldo is read from that same
                    // column.
                    var vencimientos = clientesPend.Count == 0
                        ? new List<CtaCteVencimientoInfo>()
                        : await db.Vtoctacte.AsNoTracking()
                            .Where(v => clientesPend.Contains(v.Cliente) && v.Saldo != 0
                                && (esPresup ? v.Cmone2x2 != 0 : v.Cmone2 != 0))
                            .OrderBy(v => v.Cliente).ThenBy(v => v.Fecven).ThenBy(v => v.Asiento)
                            .Select(v => new CtaCteVencimientoInfo
                            {
                                Cliente = v.Cliente,
                                Fecha = v.Fecven,
                                Saldo = esPresup ? v.Cmone2x2 ?? 0 : v.Cmone2 ?? 0,
                                Nro_fac = v.Asiento,
                            }).ToListAsync();

                    // All invoice-receipt links with a nonzero invoice are loaded once, before any
                    // new link is added.
                    var asocCtacte = await db.Asixfacrec.AsNoTracking()
                        .Where(a => a.Asifac != 0).ToListAsync();

                    short logusu = GetUsuarioInterno();
                    // Records the collection entry; "Cobro" becomes the concept prefix and Nro_aco
                    // carries the new entry number.
                    respuesta.Cajas = await GrabarTraspasoCajaAsync(db, op.Renglones,
                        op.CuentaContable, op.Fecha, op.Turno, filtros.Caja, esPresup,
                        op.Concepto, request.LoadID, "Cobro", logusu);

                    // Keeps the filter on the shift the entry was actually linked to, since the
                    // application and the response message read filtros.Turno.
                    if (filtros.Turno != op.Turno)
                        filtros.Turno = op.Turno;

                    // Caj00 of -1 means GrabarTraspasoCajaAsync added nothing, so there is no
                    // entry to remove.
                    if (respuesta.Cajas.Caj00 == -1)
                    {
                        respuesta.Success = false;
                        respuesta.Error = CreateGenericError(respuesta.Cajas.Dat00 ?? "No se pudo grabar el cobro.");
                        return respuesta;
                    }

                    try
                    {
                        facturas = await AsignarCobrosAFacturasAsync(db, filtros, facturas,
                            op.Aclaracion, vencimientos, asocCtacte);
                    }
                    catch (MontoExcedidoException ex)
                    {
                        // The entry recorded above is deleted with its related rows before the
                        // exceeded-amount message is returned.
                        await EliminarTraspasoCajaAsync(db, respuesta.Cajas.Nro_aco, logusu);
                        respuesta.Success = false;
                        respuesta.Error = CreateParameterError(ex.Message);
                        return respuesta;
                    }

                    // Advance payments are summed per entry, ignoring entry 0. Each application
                    // row of this collection keeps Efectua 1 unless its invoice was partly paid in
                    // advance, in which case it takes the paid fraction. Example: total 1000 and
                    // advance 250 give 0.25; an advance of 0 or of 1000 or more leaves it
                    // unchanged.
                    if (request.PagosCtaCteAnticipo?.Count > 0)
                    {
                        Dictionary<int, decimal> anticipoPorAsiento = request.PagosCtaCteAnticipo
                            .Where(p => p.Asiento != 0)
                            .GroupBy(p => p.Asiento)
                            .ToDictionary(g => g.Key, g => g.Sum(p => p.Importe));
                        // Loaded with tracking so the Efectua changes below are saved.
                        var detPendientes = await db.Detpagcaja
                            .Where(d => d.Asient == respuesta.Cajas.Nro_aco
                                && facturas.Select(f => f.Nro).Contains(d.Cmpant))
                            .ToListAsync();
                        foreach (var det in detPendientes)
                        {
                            FacturaACobrar? fac = facturas.FirstOrDefault(f => f.Nro == det.Cmpant);
                            // Total of the row is the selected currency-2 column plus Cmone1; rows
                            // with no matching invoice or a total of 0 or less are skipped.
                            decimal totalFac = (esPresup
                                    ? det.Cmone2x2 ?? 0
                                    : det.Cmone2 ?? 0) + (det.Cmone1 ?? 0);
                            if (fac is null || totalFac <= 0)
                                continue;
                            decimal pagado = anticipoPorAsiento.TryGetValue(fac.Nro, out decimal ant) ? ant : 0;
                            decimal frac = pagado > 0 && pagado < totalFac
                                ? Math.Round(pagado / totalFac, 2)
                                : 1m;
                            if (frac >= 1m)
                                continue;
                            det.Efectua = frac;
                        }
                        await db.SaveChangesAsync();
                    }

                    // Replaces the response with a new object carrying the same Cajas, then lists
                    // every invoice with its client and note.
                    respuesta = await ConstruirRespuestaCobroMasivoAsync(db, filtros, respuesta);
                    respuesta.Renglones = facturas
                        .Select(f => new CajasCobrarMasivoRenglonDTO
                        {
                            Asiento = f.Nro,
                            Cliente = f.Cliente,
                            Aclaracion = f.Aclaracion,
                        })
                        .ToList();
                    return respuesta;
                }
                finally
                {
                    db.Database.GetDbConnection().Close();
                }
            }
            catch (CajasNegocioException ex)
            {
                // Business rule failures surface as parameter errors with their own message;
                // anything else is logged with the register and reported generically.
                respuesta.Success = false;
                respuesta.Error = CreateParameterError(ex.Message);
                return respuesta;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "CajasService.CobrarMasivoAsync caja {Caja}", filtros.Caja);
                respuesta.Success = false;
                respuesta.Error = CreateGenericError("No se pudo procesar los cobros.");
                return respuesta;
            }
        }

        /// <summary>
        /// Loads the shift links, headers, qualifying detail lines, account payments and receipt
        /// links for all numbers in five queries. Each distinct number is then resolved in memory,
        /// as an invoice of the shift first and as an unlinked account payment second. A number
        /// matching neither maps to null.
        /// </summary>
        private static async Task<Dictionary<int, FacturaACobrar>> LeerFacturasACobrarAsync(
            SabioDbContext.SabioDbContext db, int nroTurno, List<int> asientos)
        {
            List<SabioDbContext.AsixcajaModel> asix = await db.Asixcaja.AsNoTracking()
                .Where(a => a.Nromov == nroTurno && asientos.Contains(a.Asient)).ToListAsync();
            List<SabioDbContext.AsientosModel> astos = await db.Asientos.AsNoTracking()
                .Where(a => asientos.Contains(a.Numero)).ToListAsync();
            // Only credit lines to a nonzero third party flagged Acuenta qualify as the amount to
            // collect.
            List<SabioDbContext.DetasientosModel> dets = await db.Detasientos.AsNoTracking()
                .Where(d => asientos.Contains(d.Numero) && d.Tipo == "H" && d.Tercero != 0 && d.Acuenta).ToListAsync();
            List<SabioDbContext.PagoctacteModel> pagCtCte = await db.Pagoctacte.AsNoTracking()
                .Where(p => asientos.Contains(p.Asiento)).ToListAsync();
            List<SabioDbContext.AsixcobrecModel> asocCobRec = await db.Asixcobrec.AsNoTracking()
                .Where(r => asientos.Contains(r.Asirec)).ToListAsync();
            // Set of payment entries already linked as receipts, checked by
            // ObtenerDatosAplicacionPago.
            HashSet<int> reciboCobRec = new HashSet<int>(asocCobRec
                .Select(r => r.Asirec));

            // Distinct keeps a repeated input number from making ToDictionary throw on a duplicate
            // key.
            return asientos.Distinct()
                .ToDictionary(
                    nro => nro,
                    nro =>
                        ObtenerDatosFactura(nro, asix, astos, dets)
                        ?? ObtenerDatosAplicacionPago(nro, pagCtCte, astos, dets, reciboCobRec));
        }

        /// <summary>
        /// Factura del turno: el asiento está vinculado al turno y tiene un renglón a cuenta de un
        /// tercero; el tercero es el cliente y el importe del renglón lo que se cobra.
        /// </summary>
        private static FacturaACobrar? ObtenerDatosFactura(int nro, List<SabioDbContext.AsixcajaModel> asix,
            List<SabioDbContext.AsientosModel> astos, List<SabioDbContext.DetasientosModel> dets)
        {
            // When several detail lines qualify for the same entry, only the first in list order
            // is used.
            SabioDbContext.AsientosModel? asiento = astos.FirstOrDefault(a => a.Numero == nro);
            SabioDbContext.DetasientosModel? det = dets.FirstOrDefault(d => d.Numero == nro);
            if (asiento is null || det is null || !asix.Any(a => a.Asient == nro))
                return null;
            // A null third party becomes client 0, and a null amount becomes 0 to collect.
            int cliente = det.Tercero ?? 0;
            return new FacturaACobrar(cliente, asiento.Compro ?? string.Empty, det.Tipo ?? string.Empty, asiento.Presup == true, det.Monto)
            {
                Nro = nro,
                Cliente = cliente,
                MontoACobrar = det.Monto ?? 0m,
                PendienteACobrar = true,
            };
        }

        /// <summary>
        /// Pago en cuenta corriente (PAGOCTACTE) todavía no vinculado a un cobro (ASIXCOBREC): su
        /// cliente y su monto. Null cuando no es un pago o ya fue cobrado.
        /// </summary>
        private static FacturaACobrar? ObtenerDatosAplicacionPago(int nro, List<SabioDbContext.PagoctacteModel> pagCtCte,
            List<SabioDbContext.AsientosModel> astos, List<SabioDbContext.DetasientosModel> dets, HashSet<int> reciboCobRec)
        {
            SabioDbContext.PagoctacteModel? pago = pagCtCte.FirstOrDefault(p => p.Asiento == nro);
            // Null for numbers without an account payment and for payments already linked as
            // receipts.
            if (pago is null || reciboCobRec.Contains(nro))
                return null;
            SabioDbContext.AsientosModel? asiento = astos.FirstOrDefault(a => a.Numero == nro);
            SabioDbContext.DetasientosModel? det = dets.FirstOrDefault(d => d.Numero == nro);
            // Header and detail are optional here: missing ones give empty strings and a Presup of
            // false.
            return new FacturaACobrar(pago.Cliente, asiento?.Compro ?? string.Empty, det?.Tipo ?? string.Empty, asiento?.Presup == true, pago.Monto)
            {
                Nro = nro,
                Cliente = pago.Cliente,
                MontoACobrar = pago.Monto ?? 0m,
                PendienteACobrar = true,
            };
        }

        /// <summary>
        /// Operación del cobro tal como se graba: el turno del filtro si sigue abierto (si no, el
        /// turno abierto de la caja), los medios con monto, la fecha (hoy si no viene) y la
        /// diferencia entre el total de las facturas y los medios.
        /// </summary>
        private static async Task<TraspasoCajasOperacionDTO> ReconstruirOperacionAsync(SabioDbContext.SabioDbContext db,
            CajasFiltrosDTO filtros, CajasOperacionDTO operacion)
        {
            // The filter's shift is used when some movement with that number is still open; the
            // check does not look at the register. Otherwise the open shift of the register with
            // the highest number is taken, and 0 when there is none.
            int turno = await db.Movcajas.AsNoTracking().AnyAsync(m => m.Nromov == filtros.Turno && m.Feccie == null)
                ? filtros.Turno
                : await db.Movcajas.AsNoTracking()
                    .Where(m => m.Nrocaj == filtros.Caja && m.Feccie == null)
                    .OrderByDescending(m => m.Nromov)
                    .Select(m => m.Nromov)
                    .FirstOrDefaultAsync();
            if (turno == 0)
                throw new CajasNegocioException("La caja no tiene un turno abierto para registrar el cobro.");

            // Lines with amount 0 are dropped before the total, so they neither count toward the
            // difference nor get recorded.
            List<CajasTraspasoLineaDTO> renglones = (operacion.Renglones ?? new List<CajasTraspasoLineaDTO>())
                .Where(r => r.Monto != 0).ToList();
            return new TraspasoCajasOperacionDTO
            {
                Renglones = renglones,
                Diferencia = Math.Round(operacion.Total - renglones.Sum(r => r.Monto), 2),
                CuentaContable = (operacion.CuentaContable ?? string.Empty).Trim(),
                Fecha = operacion.Fecha?.Date ?? DateTime.Today,
                Turno = turno,
                Concepto = (operacion.Concepto ?? string.Empty).Trim(),
                Aclaracion = (operacion.Aclaracion ?? string.Empty).Trim(),
            };
        }

        /// <summary>
        /// Graba el asiento del cobro en el turno: cada medio al debe en su cuenta y el total al
        /// haber en la cuenta contable del cobro; los cheques y cupones quedan en cartera del
        /// turno. Caj00 = -1 con el motivo en Dat00 cuando no se puede grabar.
        /// </summary>
        private async Task<CajasInicialDTO> GrabarTraspasoCajaAsync(SabioDbContext.SabioDbContext db,
            List<CajasTraspasoLineaDTO> renglones, string cuentaContable, DateTime fecha, int nroTurno, short nroCaja,
            bool presup, string concepto, string loadID, string tipo, short usuario)
        {
            // Both checks return an error DTO before anything is added to the context.
            if (string.IsNullOrWhiteSpace(cuentaContable))
                return new CajasInicialDTO { Caj00 = -1, Dat00 = "Indique la cuenta contable del cobro." };
            // The total is a signed sum, so lines of +100 and -100 are rejected as having nothing
            // to record.
            decimal total = renglones.Sum(r => r.Monto);
            if (renglones.Count == 0 || total == 0)
                return new CajasInicialDTO { Caj00 = -1, Dat00 = "No hay medios de cobro para grabar." };

            int numAsi = await _pkSequenceService.GetNextAsync<SabioDbContext.AsientosModel>(db);
            // The branch comes from the acting user's Deposi, and a missing user or 0 becomes
            // branch 1.
            short depo = await db.Usuarios.AsNoTracking().Where(u => u.Numero == usuario).Select(u => u.Deposi).FirstOrDefaultAsync();
            if (depo == 0) depo = 1;
            db.Asientos.Add(new SabioDbContext.AsientosModel
            {
                Numero = numAsi,
                Fecha = fecha,
                Concep = Truncar(string.IsNullOrWhiteSpace(concepto) ? tipo : tipo + ": " + concepto, 250),
                Tipo = 1,
                Oculta = false,
                Deposi = depo,
                Asidep = depo,
                Asinum = numAsi,
                Respon = usuario,
                Unineg = 1,
                Fecing = DateTime.Now,
                Hora = DateTime.Now.TimeOfDay,
                Presup = presup,
                Subtip = 0,
            });
            db.Asixcaja.Add(new SabioDbContext.AsixcajaModel { Asient = numAsi, Nromov = nroTurno });

            short reglon = 0;
            foreach (CajasTraspasoLineaDTO r in renglones)
            {
                reglon++;
                db.Detasientos.Add(new SabioDbContext.DetasientosModel
                {
                    Numero = numAsi,
                    Reglon = reglon,
                    Cuenta = Truncar(r.Cuenta, 12),
                    Cencos = 1,
                    Monto = Math.Abs(r.Monto),
                    Tipo = r.Monto > 0 ? "D" : "H",
                    Observ = Truncar(r.Descri, 50),
                    Tasa = 1,
                });
                // A line with an internal number becomes a cheque in the shift's portfolio when
                // TipCon is 2 and a coupon when it is 3; both point back to this entry and line.
                if (r.NumInt > 0 && r.TipCon == 2)
                    db.Movcheques3.Add(new SabioDbContext.Movcheques3Model { Numint = r.NumInt, Fecha = DateTime.Now, Asient = numAsi, Reglon = reglon, Estado = 1, Caja = nroTurno });
                else if (r.NumInt > 0 && r.TipCon == 3)
                    db.Movcupones.Add(new SabioDbContext.MovcuponesModel { Numint = r.NumInt, Fecha = DateTime.Now, Asient = numAsi, Reglon = reglon, Estado = 1, Caja = nroTurno });
            }
            reglon++;
            db.Detasientos.Add(new SabioDbContext.DetasientosModel
            {
                Numero = numAsi,
                Reglon = reglon,
                Cuenta = Truncar(cuentaContable, 12),
                Cencos = 1,
                Monto = Math.Abs(total),
                Tipo = total > 0 ? "H" : "D",
                Observ = Truncar(concepto, 50),
                Tasa = 1,
            });
            // Header, shift link, lines and portfolio movements are saved together in one call.
            await db.SaveChangesAsync();
            // Success is signalled by Caj00 carrying the register number instead of -1.
            return new CajasInicialDTO { Caj00 = nroCaja, Nro_aco = numAsi };
        }

        /// <summary>
        /// Borra el asiento de un cobro ya grabado (sus valores en cartera, vínculos con el turno,
        /// renglones y cabecera) y deja el log.
        /// </summary>
        private async Task EliminarTraspasoCajaAsync(SabioDbContext.SabioDbContext db, int nroAsiento, short usuario)
        {
            // Dependent rows go before the lines and header, and all removals are saved together
            // before the log entry is written.
            db.Movcheques3.RemoveRange(await db.Movcheques3.Where(m => m.Asient == nroAsiento).ToListAsync());
            db.Movcupones.RemoveRange(await db.Movcupones.Where(m => m.Asient == nroAsiento).ToListAsync());
            db.Detpagcaja.RemoveRange(await db.Detpagcaja.Where(d => d.Asient == nroAsiento).ToListAsync());
            db.Asixcaja.RemoveRange(await db.Asixcaja.Where(a => a.Asient == nroAsiento).ToListAsync());
            db.Detasientos.RemoveRange(await db.Detasientos.Where(d => d.Numero == nroAsiento).ToListAsync());
            db.Asientos.RemoveRange(await db.Asientos.Where(a => a.Numero == nroAsiento).ToListAsync());
            await db.SaveChangesAsync();
            await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(db, usuario, PermisoIngEgr,
                $"Cobro ({nroAsiento}) eliminado", nroAsiento);
        }

        /// <summary>
        /// Aplica el cobro del turno (su último asiento) a las facturas, en orden: una factura ya
        /// asociada a un recibo, o cuyo monto supera el saldo de sus vencimientos, corta con
        /// MontoExcedidoException. Cada factura queda en DETPAGCAJA y ASIXFACREC.
        /// </summary>
        private static async Task<List<FacturaACobrar>> AsignarCobrosAFacturasAsync(SabioDbContext.SabioDbContext db,
            CajasFiltrosDTO filtros, List<FacturaACobrar> facturas, string aclaracion,
            List<CtaCteVencimientoInfo> vencimientos, List<SabioDbContext.AsixfacrecModel> asocCtacte)
        {
            // The receipt is the highest entry number linked to the filter's shift, or 0 when the
            // shift has no linked entry.
            int recibo = await db.Asixcaja.AsNoTracking().Where(a => a.Nromov == filtros.Turno)
                .MaxAsync(a => (int?)a.Asient) ?? 0;
            bool esPresup = filtros.Presup == 0;
            foreach (FacturaACobrar f in facturas)
            {
                // Only links loaded before this method ran are checked, so the links added inside
                // this loop are not seen here.
                if (asocCtacte.Any(a => a.Asifac == f.Nro))
                    throw new MontoExcedidoException($"La factura {f.Nro} ya fue cobrada.");
                List<CtaCteVencimientoInfo> vtos = vencimientos.Where(v => v.Nro_fac == f.Nro).ToList();
                // The balance check applies only to invoices with due dates. Example: balances 300
                // and 200 with 600 to collect throws, while 500 passes.
                if (vtos.Count > 0 && f.MontoACobrar > vtos.Sum(v => v.Saldo))
                    throw new MontoExcedidoException($"El monto a cobrar de la factura {f.Nro} supera su saldo pendiente.");

                // Each invoice is applied in full (Efectua 1) in the currency-2 column that
                // esPresup selects; Cmone1 is always 0.
                db.Detpagcaja.Add(new SabioDbContext.DetpagcajaModel
                {
                    Asient = recibo,
                    Cmpant = f.Nro,
                    Cmone1 = 0,
                    Cmone2 = esPresup ? 0 : f.MontoACobrar,
                    Cmone2x2 = esPresup ? f.MontoACobrar : 0,
                    Efectua = 1,
                });
                // This link is what later collections find through asocCtacte and reject.
                db.Asixfacrec.Add(new SabioDbContext.AsixfacrecModel { Asifac = f.Nro, Asirec = recibo });
                f.Aclaracion = aclaracion;
                f.PendienteACobrar = false;
            }
            // One save for all invoices, reached only when no invoice threw.
            await db.SaveChangesAsync();
            return facturas;
        }

        /// <summary>Respuesta del cobro: el asiento grabado y cuántas facturas quedaron aplicadas.</summary>
        private static async Task<CajasCobrarMasivoResponseDTO> ConstruirRespuestaCobroMasivoAsync(SabioDbContext.SabioDbContext db,
            CajasFiltrosDTO filtros, CajasCobrarMasivoResponseDTO respuesta)
        {
            // Counts the application rows recorded against the collection entry number.
            int aplicadas = await db.Detpagcaja.AsNoTracking().CountAsync(d => d.Asient == respuesta.Cajas.Nro_aco);
            // The new response does not set Success; the caller adds the invoice lines.
            return new CajasCobrarMasivoResponseDTO
            {
                Cajas = respuesta.Cajas,
                Ok = aplicadas,
                Mensaje = $"Cobro registrado en el asiento {respuesta.Cajas.Nro_aco} del turno {filtros.Turno}.",
            };
        }

        public async Task<ReporteArchivoDTO> ImprimirExportacionAsync(CajasImprimirExportacionRequestDTO request)
        {
            // The default file name lets error responses still carry one.
            ReporteArchivoDTO respuesta = new() { NombreArchivo = "reporte-caja" };

            string? alias = GetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                respuesta.Success = false;
                respuesta.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return respuesta;
            }

            if (request.Numero <= 0)
            {
                respuesta.Success = false;
                respuesta.Error = CreateParameterError("La exportación no se encuentra definida.");
                return respuesta;
            }

            try
            {
                // A blank format means pdf; any other value is trimmed and passed to the report
                // service as is.
                string formato = string.IsNullOrWhiteSpace(request.Formato) ? "pdf" : request.Formato.Trim();
                // Keys ignore case, so a later key differing only in case overwrites an earlier
                // one.
                Dictionary<string, object> filtros = new(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, string> filtro in request.Filtros ?? new Dictionary<string, string>())
                {
                    if (string.IsNullOrWhiteSpace(filtro.Key))
                        continue;

                    string valor = filtro.Value ?? string.Empty;
                    // Each value is typed in order: integer in CulturaAr, then date in CulturaAr,
                    // then date in invariant culture, else text. Example: "15" becomes the integer
                    // 15 and is never tried as a date; an empty value stays an empty string.
                    if (int.TryParse(valor, System.Globalization.NumberStyles.Integer, CulturaAr, out int numero))
                    {
                        filtros[filtro.Key] = numero;
                        continue;
                    }
                    if (DateTime.TryParse(valor, CulturaAr, System.Globalization.DateTimeStyles.None, out DateTime fecha)
                        || DateTime.TryParse(valor, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out fecha))
                    {
                        filtros[filtro.Key] = fecha;
                        continue;
                    }
                    filtros[filtro.Key] = valor;
                }

                byte[]? documento = await _reportesConDbContextService.ImprimirReporte(alias, request.Numero, formato, filtros);
                // A null or empty document is reported with both a message and a parameter error.
                if (documento is null || documento.Length == 0)
                {
                    respuesta.Success = false;
                    respuesta.Mensaje = "La exportación no se encuentra definida o no tiene detalle.";
                    respuesta.Error = CreateParameterError(respuesta.Mensaje);
                    return respuesta;
                }

                // Only "excel", in any case, produces an xlsx name and content type; every other
                // format is labelled as pdf.
                bool esExcel = formato.Equals("excel", StringComparison.OrdinalIgnoreCase);
                respuesta.ContentType = esExcel
                    ? "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
                    : "application/pdf";
                respuesta.NombreArchivo = esExcel ? $"reporte-caja-{request.Numero}.xlsx" : $"reporte-caja-{request.Numero}.pdf";

                // The document is kept as a temporary file and only its id is returned. An empty
                // id marks the response failed but still returns the name and content type.
                respuesta.ArchivoId = await _archivoTemporalService.GuardarAsync(alias, documento, respuesta.ContentType, respuesta.NombreArchivo);
                if (string.IsNullOrEmpty(respuesta.ArchivoId))
                {
                    respuesta.Success = false;
                    respuesta.Error = CreateGenericError("No se pudo preparar el reporte para mostrarlo.");
                }

                return respuesta;
            }
            catch (Exception ex)
            {
                // Unexpected failures are logged with the export number and reported generically.
                MyLogger.logger.Error(ex, "CajasService.ImprimirExportacionAsync nro {Nro}", request.Numero);
                respuesta.Success = false;
                respuesta.Error = CreateGenericError("No se pudo generar el reporte.");
                return respuesta;
            }
        }
    }
}
