/*
 * Builds printable reports for cash-drawer shifts and for transfer journal entries, and holds the
 * helpers that compute and post a transfer between drawers. Each print method loads rows, either
 * through ConsultarAsync or by querying entry detail lines joined to entry headers, copies them
 * into a DataTable whose column names match the ColumnaReporteTabular list, and passes both to
 * RenderizarTabularAsync. For posting, AplicarCambio adjusts cash amounts per currency and adds
 * them to destination accounts. CrearLineasTraspaso turns destinations, source cash, checks and
 * coupons into debit and credit lines. GrabarTraspasoAsync then writes the header, the links to
 * both shifts, the detail lines and the check and coupon tracking rows, saving after each step.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Reportes;
using QuataTia.DTOs.Tesoreria;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

public partial class CajasService
{
    /// <summary>
    /// Imprime la planilla de turnos de caja; las columnas de moneda 2, otras monedas,
    /// cuenta corriente y cheques propios se ocultan según los filtros marcados.
    /// </summary>
    public async Task<ReporteArchivoDTO> ImprimirPlanillaAsync(CajasImprimirRequestDTO request)
    {
        // A null filter object is replaced by a default one, and the same fallback is repeated
        // when the printed filter values are built, so the query and the printed labels use the
        // same defaults.
        var consulta = await ConsultarAsync(request.Filtros ?? new CajasTurnoFiltrosDTO());
        if (!consulta.Success)
        {
            // On a failed query the query's own error is returned, and the file name is still set.
            return new ReporteArchivoDTO { Success = false, Error = consulta.Error, NombreArchivo = "planilla-caja" };
        }

        // Every data column is always filled, even ones that end up hidden; only the columnas list
        // decides what is printed, matched by column name.
        var dt = new System.Data.DataTable("dt");
        dt.Columns.Add("NROMOV", typeof(int));
        dt.Columns.Add("NOMUSU", typeof(string));
        dt.Columns.Add("NOMCAJ", typeof(string));
        dt.Columns.Add("APERTU", typeof(string));
        dt.Columns.Add("CIERRE", typeof(string));
        dt.Columns.Add("MONE_1", typeof(decimal));
        dt.Columns.Add("MONE_2", typeof(decimal));
        dt.Columns.Add("OTRAS", typeof(decimal));
        dt.Columns.Add("CHEQUE", typeof(decimal));
        dt.Columns.Add("TARCRE", typeof(decimal));
        dt.Columns.Add("TRANFE", typeof(decimal));
        dt.Columns.Add("CTACTE", typeof(decimal));
        dt.Columns.Add("CHEPRO", typeof(decimal));

        foreach (var f in consulta.Filas)
        {
            // The values are positional and must follow the order in which the columns were added
            // above.
            dt.Rows.Add(f.NroMov, f.NomUsu, f.NomCaj, f.Apertura, f.Cierre,
                f.Mone1, f.Mone2, f.Otras, f.Cheque, f.TarCre, f.Tranfe, f.CtaCte, f.ChePro);
        }

        var filtrosImp = request.Filtros ?? new CajasTurnoFiltrosDTO();
        var columnas = new List<ColumnaReporteTabular>
        {
            new() { Nombre = "NROMOV", Etiqueta = "Nº", Ancho = 5, NoSumar = true },
            new() { Nombre = "NOMUSU", Etiqueta = "Cajero", Ancho = 10 },
            new() { Nombre = "NOMCAJ", Etiqueta = "Caja", Ancho = 14 },
            new() { Nombre = "APERTU", Etiqueta = "Abierta", Ancho = 10 },
            new() { Nombre = "CIERRE", Etiqueta = "Cerrada", Ancho = 10 },
            new() { Nombre = "MONE_1", Etiqueta = consulta.NombreMoneda1, Ancho = 8, Formato = "c" }
        };
        // A flag equal to zero shows its column and any other value hides it; the cheque, card and
        // transfer columns are always printed.
        if (filtrosImp.SinMone2 == 0)
        {
            columnas.Add(new ColumnaReporteTabular { Nombre = "MONE_2", Etiqueta = consulta.NombreMoneda2, Ancho = 8, Formato = "c" });
        }
        if (filtrosImp.SinOtras == 0)
        {
            columnas.Add(new ColumnaReporteTabular { Nombre = "OTRAS", Etiqueta = "Otras", Ancho = 8, Formato = "c" });
        }
        columnas.Add(new ColumnaReporteTabular { Nombre = "CHEQUE", Etiqueta = "Cheques", Ancho = 8, Formato = "c" });
        columnas.Add(new ColumnaReporteTabular { Nombre = "TARCRE", Etiqueta = "Tarjeta", Ancho = 8, Formato = "c" });
        columnas.Add(new ColumnaReporteTabular { Nombre = "TRANFE", Etiqueta = "Transf.", Ancho = 8, Formato = "c" });
        if (filtrosImp.SinCtaCte == 0)
        {
            columnas.Add(new ColumnaReporteTabular { Nombre = "CTACTE", Etiqueta = "Cta.Cte.", Ancho = 8, Formato = "c" });
        }
        if (filtrosImp.SinPropios == 0)
        {
            columnas.Add(new ColumnaReporteTabular { Nombre = "CHEPRO", Etiqueta = "Propios", Ancho = 8, Formato = "c" });
        }

        var filtros = new List<KeyValuePair<string, string>>
        {
            new("Desde", (filtrosImp.Desde ?? DateTime.Today).ToString("dd/MM/yyyy", CulturaAr)),
            new("Hasta", (filtrosImp.Hasta ?? DateTime.Today).ToString("dd/MM/yyyy", CulturaAr))
        };
        // The drawer label uses the name from the first row with that drawer number, or the number
        // itself when no row matches.
        if (filtrosImp.Caja > 0)
        {
            filtros.Add(new KeyValuePair<string, string>("Caja",
                consulta.Filas.FirstOrDefault(f => f.NumCaj == filtrosImp.Caja)?.NomCaj ?? filtrosImp.Caja.ToString(CulturaAr)));
        }
        if (filtrosImp.Usuario > 0)
        {
            // The cashier label is the user name of the first row; with no rows it falls back to
            // the numeric user id.
            filtros.Add(new KeyValuePair<string, string>("Cajero",
                consulta.Filas.FirstOrDefault()?.NomUsu ?? filtrosImp.Usuario.ToString(CulturaAr)));
        }
        // Todas takes precedence over Cerradas, and with both false the label is "Abiertas".
        filtros.Add(new KeyValuePair<string, string>("Estado", filtrosImp.Todas ? "Todas" : (filtrosImp.Cerradas ? "Cerradas" : "Abiertas")));
        if (filtrosImp.Historico)
        {
            filtros.Add(new KeyValuePair<string, string>("Con Histórico (Arqueadas)", "Sí"));
        }

        // An empty or whitespace format is sent as "pdf".
        return await _reportesSistemaService.RenderizarTabularAsync(dt, columnas,
            new OpcionesReporteTabular
            {
                Titulo = "Planilla de Caja",
                Apaisada = true,
                FontSize = 8f,
                Filtros = filtros
            },
            string.IsNullOrWhiteSpace(request.Formato) ? "pdf" : request.Formato, "planilla-caja");
    }

    /// <summary>
    /// Imprime los asientos de un traspaso (los que devuelve el traspaso rápido o detallado):
    /// cada renglón con su cuenta, observación y el importe al debe o al haber.
    /// </summary>
    public async Task<ReporteArchivoDTO> ImprimirTraspasoAsync(CajasImprimirTraspasoRequestDTO request)
    {
        var alias = GetAlias();
        // A DbContext cannot be created without the company alias, so the method stops here.
        if (string.IsNullOrEmpty(alias))
        {
            return new ReporteArchivoDTO { Success = false, Error = CreateUnauthorizedError("No se pudo identificar la empresa."), NombreArchivo = "traspaso-caja" };
        }
        // Non-positive and repeated entry numbers are dropped; for example [0, 5, 5, 7] becomes
        // [5, 7].
        var asientos = (request.Asientos ?? new List<int>()).Where(a => a > 0).Distinct().ToList();
        if (asientos.Count == 0)
        {
            return new ReporteArchivoDTO { Success = false, Error = CreateParameterError("No hay traspaso para imprimir."), NombreArchivo = "traspaso-caja" };
        }
        try
        {
            using var db = _sabioDbContextFactory.CreateDbContext(alias);
            // Each detail line is joined to its header to get the date, and the ordering keeps
            // every entry's lines together in line order.
            var renglones = await (from d in db.Detasientos.AsNoTracking()
                                   where asientos.Contains(d.Numero)
                                   join a in db.Asientos.AsNoTracking() on d.Numero equals a.Numero
                                   orderby d.Numero, d.Reglon
                                   select new { d.Numero, a.Fecha, d.Cuenta, d.Observ, d.Tipo, d.Monto }).ToListAsync();
            // None of the requested entry numbers exist in the detail table.
            if (renglones.Count == 0)
            {
                return new ReporteArchivoDTO { Success = false, Error = CreateNotFoundError("No se encontró el asiento del traspaso."), NombreArchivo = "traspaso-caja" };
            }

            var dt = new System.Data.DataTable("dt");
            dt.Columns.Add("ASIENT", typeof(int));
            dt.Columns.Add("FECHA", typeof(DateTime));
            dt.Columns.Add("CUENTA", typeof(string));
            dt.Columns.Add("OBSERV", typeof(string));
            dt.Columns.Add("DEBE", typeof(decimal));
            dt.Columns.Add("HABER", typeof(decimal));
            foreach (var r in renglones)
            {
                // Tipo "D" fills Debe, and any other value, including null, fills Haber; a null
                // Monto prints as zero, so Tipo "H" with Monto 150 gives Debe 0 and Haber 150.
                dt.Rows.Add(r.Numero, r.Fecha, (r.Cuenta ?? string.Empty).Trim(), (r.Observ ?? string.Empty).Trim(),
                    r.Tipo == "D" ? r.Monto ?? 0m : 0m, r.Tipo == "D" ? 0m : r.Monto ?? 0m);
            }

            var columnas = new List<ColumnaReporteTabular>
            {
                new() { Nombre = "ASIENT", Etiqueta = "Asiento", Ancho = 8, NoSumar = true },
                new() { Nombre = "FECHA", Etiqueta = "Fecha", Ancho = 10, Formato = "dd/MM/yyyy", NoSumar = true },
                new() { Nombre = "CUENTA", Etiqueta = "Cuenta", Ancho = 12 },
                new() { Nombre = "OBSERV", Etiqueta = "Descripción", Ancho = 40 },
                new() { Nombre = "DEBE", Etiqueta = "Debe", Ancho = 15, Formato = "c" },
                new() { Nombre = "HABER", Etiqueta = "Haber", Ancho = 15, Formato = "c" }
            };
            return await _reportesSistemaService.RenderizarTabularAsync(dt, columnas,
                new OpcionesReporteTabular { Titulo = "Traspaso de Cajas", Apaisada = false, FontSize = 8f },
                string.IsNullOrWhiteSpace(request.Formato) ? "pdf" : request.Formato, "traspaso-caja");
        }
        catch (Exception ex)
        {
            // Any exception is logged and turned into a generic error, and the using declaration
            // still disposes the context.
            Comunes.MyLogger.logger.Error(ex, "CajasService.ImprimirTraspasoAsync");
            return new ReporteArchivoDTO { Success = false, Error = CreateGenericError("No se pudo imprimir el traspaso."), NombreArchivo = "traspaso-caja" };
        }
    }

    /// <summary>
    /// For each cash entry the change uses c1 and p1 for currency 1, c2 and p2 for currency 2, and
    /// co and po for every other currency. With esX1 the change is c times p rounded to 4 decimals;
    /// otherwise it is the remainder, so c1 100 and p1 0.25 gives 25 or 75. Monto becomes Total
    /// minus the change and is added, not assigned, to the first destination with the same
    /// currency; cash without a matching destination changes no destination.
    /// </summary>
    private static void AplicarCambio(List<EfectivoCaja> efectivo, List<CtaDestinoCaja> dest, decimal c1, decimal c2, decimal co,
        decimal p1, decimal p2, decimal po, bool esX1)
    {
        foreach (var efe in efectivo)
        {
            var cambio = efe.Moneda switch
            {
                1 => esX1 ? System.Math.Round(c1 * p1, 4) : c1 - System.Math.Round(c1 * p1, 4),
                2 => esX1 ? System.Math.Round(c2 * p2, 4) : c2 - System.Math.Round(c2 * p2, 4),
                _ => esX1 ? System.Math.Round(co * po, 4) : co - System.Math.Round(co * po, 4)
            };

            efe.Monto = efe.Total - cambio;
            var d = dest.FirstOrDefault(x => x.Moneda == efe.Moneda);
            if (d != null)
            {
                d.Monto += efe.Monto;
            }
        }
    }

    /// <summary>
    /// Proporción del efectivo de la primera lista sobre el total de ambas para la moneda
    /// indicada (la moneda 3 agrupa todas las distintas de 1 y 2).
    /// </summary>
    private static decimal GetProporcion(List<EfectivoCaja> efe1, List<EfectivoCaja> efe2, int moneda)
    {
        // Currency 3 sums every entry whose currency is neither 1 nor 2; any other value sums only
        // that currency.
        decimal Parte(List<EfectivoCaja> efe) => efe.Where(e => (moneda == 3
                ? e.Moneda != 1 && e.Moneda != 2
                : e.Moneda == moneda)).Sum(e => e.Total);

        var total1 = Parte(efe1);
        // When the first list has no positive total the result is 0, whatever the second list
        // holds.
        if (total1 <= 0m)
        {
            return 0m;
        }

        var total2 = Parte(efe2);
        // With nothing in the second list the first list holds everything (1); otherwise, for
        // example, 30 and 70 give 0.3.
        return total2 == 0m ? 1m : (total1 / (total1 + total2));
    }

    /// <summary>
    /// Arma las líneas del asiento de traspaso: las cuentas destino, la contrapartida del
    /// efectivo de origen y, por cada cheque o cupón, una línea al debe y otra al haber.
    /// </summary>
    private static List<LineaTraspaso> CrearLineasTraspaso(List<CtaDestinoCaja> dest, List<EfectivoCaja> efe,
        List<CajasTraspasoLineaDTO> cheques, List<CajasTraspasoLineaDTO> cupones)
    {
        var resultado = new List<LineaTraspaso>();

        var conDestino = false;
        // A positive destination amount becomes a debit and a negative one a credit, both written
        // as absolute values.
        foreach (var d in dest.Where(x => x.Monto != 0m))
        {
            resultado.Add(new LineaTraspaso
            {
                Cuenta = d.Cuenta,
                Descri = d.Descri,
                Debe = d.Monto > 0m ? System.Math.Abs(d.Monto) : 0m,
                Haber = d.Monto < 0m ? System.Math.Abs(d.Monto) : 0m,
                TipCon = 1,
                CtaCaj = 1,
                Moneda = d.Moneda
            });
            conDestino = true;
        }

        // Source cash counter-lines are written only when at least one destination line exists.
        // Their signs are reversed relative to destinations, so positive cash becomes a credit.
        if (conDestino)
        {
            foreach (var e in efe.Where(x => x.Monto != 0m))
            {
                resultado.Add(new LineaTraspaso
                {
                    Cuenta = e.Cuenta,
                    Descri = e.Descri,
                    Debe = e.Monto < 0m ? System.Math.Abs(e.Monto) : 0m,
                    Haber = e.Monto > 0m ? System.Math.Abs(e.Monto) : 0m,
                    TipCon = 1,
                    CtaCaj = 1,
                    Moneda = e.Moneda
                });
            }
        }

        // Each check adds a debit and a credit with the same account and amount, so the pair nets
        // to zero; TipCon 2 marks checks and 3 marks coupons, and NumInt and NumEst are carried
        // for the tracking rows.
        foreach (var c in cheques.Where(x => x.Monto != 0m))
        {
            resultado.Add(new LineaTraspaso { Cuenta = c.Cuenta, Descri = Truncar(c.Descri, 50), Debe = c.Monto, TipCon = 2, NumInt = c.NumInt, NumEst = c.NumEst });
            resultado.Add(new LineaTraspaso { Cuenta = c.Cuenta, Descri = Truncar(c.Descri, 50), Haber = c.Monto, TipCon = 2, NumInt = c.NumInt, NumEst = c.NumEst });
        }

        foreach (var c in cupones.Where(x => x.Monto != 0m))
        {
            resultado.Add(new LineaTraspaso { Cuenta = c.Cuenta, Descri = Truncar(c.Descri, 50), Debe = c.Monto, TipCon = 3, NumInt = c.NumInt, NumEst = c.NumEst });
            resultado.Add(new LineaTraspaso { Cuenta = c.Cuenta, Descri = Truncar(c.Descri, 50), Haber = c.Monto, TipCon = 3, NumInt = c.NumInt, NumEst = c.NumEst });
        }

        return resultado;
    }

    /// <summary>
    /// Returns 0 without writing anything when there are no lines; otherwise it returns the new
    /// entry number. Because it saves several times before it can throw, earlier writes remain
    /// saved unless the caller runs it inside a transaction.
    /// </summary>
    private async Task<int> GrabarTraspasoAsync(SabioDbContext.SabioDbContext db, string? alias, List<LineaTraspaso> lineas, int nroTurnoOrig, short nroCajaDest, bool presup, string? observ, short usuario)
    {
        if (lineas.Count == 0)
        {
            return 0;
        }

        // The sequence number is used both as Numero and as Asinum.
        var numAsi = await _pkSequenceService.GetNextAsync<AsientosModel>(db);
        var depo = await db.Usuarios.AsNoTracking().Where(u => u.Numero == usuario).Select(u => u.Deposi)
            .FirstOrDefaultAsync();
        // A user with no deposit, or a user who is not found (default 0), is posted to deposit 1.
        if (depo == 0)
        {
            depo = 1;
        }

        var descri = string.IsNullOrWhiteSpace(observ) ? "Traspaso de Cajas" : "Traspaso: " + observ;
        db.Asientos.Add(new AsientosModel
        {
            Numero = numAsi,
            Fecha = DateTime.Today,
            Concep = Truncar(descri, 250),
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
            Subtip = 0
        });
        // The header is saved before the link rows that reference its number are added.
        await db.SaveChangesAsync();

        db.Asixcaja.Add(new AsixcajaModel { Asient = numAsi, Nromov = nroTurnoOrig });
        await db.SaveChangesAsync();

        var parametros = await _sistemaConfigService.GetParametrosAsync(alias);
        // Permission is checked only when the parameter exists and the destination differs from
        // its Numer1 drawer; a null Numer1 counts as 0.
        var controlPermiso = parametros.TryGetValue(ParamContCaja, out var cont) && nroCajaDest != (short)(cont.Numer1 ?? 0);

        // Picks the newest shift of the destination drawer that has no close date; 0 means there
        // is none.
        var turnoDest = await db.Movcajas.AsNoTracking()
            .Where(m => m.Nrocaj == nroCajaDest && m.Feccie == null)
            .OrderByDescending(m => m.Nromov)
            .Select(m => m.Nromov)
            .FirstOrDefaultAsync();

        if (turnoDest == 0)
        {
            throw new CajasNegocioException("La caja destino no tiene turno abierto. Abrila o elegí otra caja.");
        }
        if (controlPermiso && !await _sistemaConfigService.TienePermisoCajaAsync(alias, nroCajaDest))
        {
            throw new CajasNegocioException("No tenés permiso para la caja destino. Elegí otra caja.");
        }

        // La caja destino nunca comparte turno con la de origen.
        var nroTurnoDest = turnoDest == nroTurnoOrig
            ? await AbrirTurnoEnTransaccionAsync(db, alias, nroCajaDest, usuario)
            : turnoDest;

        // The entry is linked to the origin shift and to this destination shift, which may be one
        // just opened.
        db.Asixcaja.Add(new AsixcajaModel { Asient = numAsi, Nromov = nroTurnoDest });
        await db.SaveChangesAsync();

        short reglon = 0;
        decimal debe = 0m, haber = 0m;
        // Holds one tracking item for each check or coupon, tied to the line number of its debit
        // line.
        var satelites = new List<(int TipCon, int NumInt, short NumEst, short Reglon)>();
        var tasas = new Dictionary<short, decimal>();

        foreach (var linea in lineas)
        {
            // Line numbers start at 1 and follow the order of lineas.
            reglon++;
            // Del lado Debe/Haber resulta el tipo: un Debe negativo queda como "H";
            // el importe va sin signo.
            var tipo = linea.Debe != 0m ? (linea.Debe > 0m ? "D" : "H") : (linea.Haber > 0m ? "H" : "D");
            // For example, Debe -40 gives tipo "H" and monto 40, while Debe 0 and Haber 0 give
            // tipo "D" and monto 0.
            var monto = linea.Debe != 0m ? System.Math.Abs(linea.Debe) : System.Math.Abs(linea.Haber);

            // The same tasas dictionary is passed to TasaRenglonCajaAsync for every line of the
            // entry.
            db.Detasientos.Add(new DetasientosModel
            {
                Numero = numAsi,
                Reglon = reglon,
                Cuenta = Truncar(linea.Cuenta, 12),
                Cencos = linea.Cencos,
                Monto = monto,
                Tipo = tipo,
                Observ = Truncar(linea.Descri, 50),
                Tasa = await TasaRenglonCajaAsync(db, linea, tasas)
            });

            if (tipo == "D")
            {
                debe += monto;
            }
            else
            {
                haber += monto;
            }

            // Only the debit line of each check or coupon pair is collected, so each instrument
            // gets a single tracking row.
            if (linea.Debe != 0m && (linea.TipCon == 2 || linea.TipCon == 3))
            {
                satelites.Add((linea.TipCon, linea.NumInt, linea.NumEst, reglon));
            }
        }
        // The lines are saved before the balance check, so an unbalanced entry is already written
        // when the exception is thrown.
        await db.SaveChangesAsync();

        // Totals are compared after rounding to 2 decimals, so 100.004 against 100.001 counts as
        // balanced.
        if (System.Math.Round(debe, 2) != System.Math.Round(haber, 2))
        {
            throw new CajasNegocioException("El asiento del traspaso no balancea. Revisá los montos de origen y destino.");
        }

        // Cada cheque o cupón del asiento se vincula al turno de la caja destino
        // mediante el satélite.
        foreach (var s in satelites)
        {
            if (s.TipCon == 2)
            {
                // Caja receives the destination shift number, not the drawer number.
                db.Movcheques3.Add(new Movcheques3Model { Numint = s.NumInt, Fecha = DateTime.Now, Asient = numAsi, Reglon = s.Reglon, Estado = s.NumEst, Caja = nroTurnoDest });
            }
            else if (s.TipCon == 3)
            {
                db.Movcupones.Add(new MovcuponesModel { Numint = s.NumInt, Fecha = DateTime.Now, Asient = numAsi, Reglon = s.Reglon, Estado = s.NumEst, Caja = nroTurnoDest });
            }
        }
        // The extra save is skipped when no check or coupon was posted.
        if (satelites.Count > 0)
        {
            await db.SaveChangesAsync();
        }

        return numAsi;
    }
}
