/*
 * Builds the import of a non-accounting voucher as the origin of a new one, and serves the reprint
 * actions for a voucher row. The import reads the header, its non-child detail lines, transport,
 * delivery address and work records. It converts amounts into the document currency through
 * TasaParaMostrar and EnMoneda, maps lines with MapearLinea, fills units per package from the
 * latest article detail, and wraps the result with OkImportar or ErrorImportar.
 * CompletarCuentaYCentroCostoRenglonesAsync derives a line's account and cost center from
 * concepts, article detail, rubros and cost divisions. Both reprint methods run the same guards
 * (company alias, row context, permission) before asking the report service for a PDF or for
 * report data as XML.
 */
using SabioAPI.Services.Domain;
using System.Data;
using System.Globalization;
using Comunes;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.Comprobantes;

public partial class ConsultaComprobantesAccionesService : IConsultaComprobantesAccionesService
{
    /// <summary>
    /// Loads a non-accounting voucher by its internal number and turns it into a response that can
    /// seed a new voucher. All reads are no-tracking, so nothing loaded here is written back by
    /// this method.
    /// </summary>
    private static async Task<ConsultaComprobanteImportarOrigenResponseDTO> ImportarDesdeNoContableAsync(
    SabioDbContext.SabioDbContext db,
    int numint,
    FilaContexto ctx)
{
    var cabDb = await db.Movnocontables.AsNoTracking().FirstOrDefaultAsync(m => m.Numint == numint);
    if (cabDb is null)
    {
        // A missing header is the only early exit; the related records below are optional and fall
        // back to null or defaults.
        return ErrorImportar("No encontramos el comprobante origen.");
    }

    // Lines flagged as children are left out here and handed to AdjuntarHijosNoContableAsync
    // later. Ordering by Orden, then Numint, keeps the line order stable when two lines share an
    // Orden.
    var detalleDb = await db.Detmovnoconart.AsNoTracking()
        .Where(d => d.Numero == numint && d.Eshijo != true)
        .OrderBy(d => d.Orden)
        .ThenBy(d => d.Numint)
        .ToListAsync();

    var transporteDb = await db.Movtransporte.AsNoTracking()
        .Where(t => t.Nummov == numint)
        .FirstOrDefaultAsync();

    int? domicilioDb = await db.Movnocon_Domicilios.AsNoTracking()
        .Where(d => d.Nocon == numint)
        .Select(d => d.Domici)
        .FirstOrDefaultAsync();

    // Work numbers of zero or less are ignored, so a voucher without a real work record yields no
    // Obra.
    int? obraDb = await db.Movobras.AsNoTracking()
        .Where(o => o.Nummov == numint && o.Numobr > 0)
        .Select(o => o.Numobr)
        .FirstOrDefaultAsync();

    // The header cost center is taken from the first ordered line; a voucher with no lines gets 1.
    short cencos = detalleDb.Count > 0 ? detalleDb[0].Cencos : (short)1;

    var fechaCab = cabDb.Fecha ?? DateTime.Now;
    // A foreign-currency voucher (moneda above 1) with a positive rate divides its stored amounts
    // by that rate; anything else uses 1, which leaves amounts untouched.
    decimal tasa = TasaParaMostrar(
        cabDb.Moneda ?? (short)1,
        cabDb.Tasa);

    var lineas = detalleDb.Select(d => MapearLinea(
        d.Codart,
        d.Descri,
        d.Cantid,
        EnMoneda(d.Preuni, tasa, 6), // unitario en moneda del doc
        d.Descue,
        d.Iva,
        d.Strdes,
        d.Cosrep,
        d.Fecent ?? fechaCab,
        d.Presen,
        d.Noimpr)).ToList();

    // Runs after mapping so it can overwrite UnidadesPorBulto with the latest article value; child
    // lines are attached only afterwards.
    await CompletarPresentacionArticulosAsync(db, lineas);
    await ComposicionComprobantesHelper.AdjuntarHijosNoContableAsync(db, numint, detalleDb, lineas);

    // Without a printed number, the internal number is used as text, so the origin reference is
    // never blank.
    string nrocom = string.IsNullOrWhiteSpace(cabDb.Nrocom) ? numint.ToString() : cabDb.Nrocom.Trim();

    // Nrocom keeps the raw stored value while the trimmed or fallback text goes only to
    // OkImportar. Tasa stores the raw rate (1 when null), not the display rate used for the
    // conversions.
    var cab = new CabeceraComprobanteNoContableDTO
    {
        Compro = cabDb.Compro,
        Numint = cabDb.Numint,
        Nrocom = cabDb.Nrocom,
        Fecha = fechaCab,
        Fecven = cabDb.Fecven,
        Ctacte = cabDb.Ctacte,
        Moneda = cabDb.Moneda ?? (short)1,
        Neto1 = EnMoneda(cabDb.Neto1, tasa),
        Neto2 = EnMoneda(cabDb.Neto2, tasa),
        Nograb = EnMoneda(cabDb.Nograb, tasa),
        Iva1 = EnMoneda(cabDb.Iva1, tasa),
        Iva2 = EnMoneda(cabDb.Iva2, tasa),
        Descue = EnMoneda(cabDb.Descue, tasa),
        Impint = EnMoneda(cabDb.Impint, tasa),
        Alicu1 = cabDb.Alicu1 ?? 0,
        Alicu2 = cabDb.Alicu2 ?? 0,
        Pordes = cabDb.Pordes ?? 0,
        Strdes = cabDb.Strdes,
        Texto1 = cabDb.Texto1,
        Texto2 = cabDb.Texto2,
        Canti1 = cabDb.Canti1 ?? 0,
        Canti2 = cabDb.Canti2 ?? 0,
        DomicilioCuenta = domicilioDb,
        Obra = obraDb,
        Cencos = cencos,
        Lispre = cabDb.Lispre,
        Vended = cabDb.Vended,
        NroDespacho = cabDb.Nrodes,
        Estado = cabDb.Estado,
        Deposi = cabDb.Deposi,
        Observ = cabDb.Observ,
        Atenci = cabDb.Atenci,
        Tasa = cabDb.Tasa ?? 1m,
        Transporte = transporteDb?.Numtra,
        Chofer = transporteDb?.Numcho,
        Vehiculo = transporteDb?.Numveh,
        Total = EnMoneda(cabDb.Total, tasa, 2)
    };

    // Counted after both line helpers have run, so it reflects whatever the list holds at that
    // point.
    cab.CantidadLineas = lineas.Count;
    cab.TalonarioGrabado = await SabioAPI.Services.Domain.ComprobanteLetraTalonarioHelper
        .ResolverTalonarioGrabadoAsync(db, cabDb.Compro, cabDb.Nrocom);

    var forpag = (short)0;

    // The voucher type passed comes from the row context, not from the stored header. The origin
    // is marked non-contable, and the payment form and holder are not taken from this source.
    var ok = OkImportar(
        ctx.Compro,
        nrocom,
        false,
        forpag,
        null,
        cab,
        lineas);

    // The delivery locality is looked up only for a positive address number; otherwise
    // LocalidadEntrega keeps the response's default.
    if (domicilioDb is > 0)
    {
        ok.LocalidadEntrega = await db.Domicilios.AsNoTracking()
            .Where(d => d.Numero == domicilioDb.Value)
            .Select(d => d.Locali.ToString())
            .FirstOrDefaultAsync();
    }

    return ok;
}

    /// <summary>
    /// Example: moneda 2 with tasa 350 gives 350; moneda 1, a null rate, or a zero or negative rate
    /// gives 1.
    /// </summary>
    private static decimal TasaParaMostrar(short moneda, decimal? tasa)
        => moneda > 1 && tasa is { } t && t > 0 ? t : 1m;

    /// <summary>
    /// With rate 1 the amount passes through unrounded (null becomes 0). Otherwise it is divided
    /// and rounded half away from zero, e.g. 1000 / 350 gives 2.8571 at 4 decimals, 2.86 at 2 and
    /// 2.857143 at 6.
    /// </summary>
    private static decimal EnMoneda(decimal? importe, decimal tasa, int decimales = 4)
        => tasa == 1m
            ? importe ?? 0
            : Math.Round((importe ?? 0) / tasa, decimales, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Pairs stored accounting detail rows with cart lines by position and sets each line's Cuenta
    /// and Cencos. It returns the cost center to use for the header. All lookup data is fetched in
    /// bulk before the loop, so the loop itself runs no queries.
    /// </summary>
    private static async Task<short> CompletarCuentaYCentroCostoRenglonesAsync(
        SabioDbContext.SabioDbContext db,
        int asient,
        List<SabioDbContext.DetmovcontablesModel> detalleDb,
        List<LineaCarritoConArticuloDTO> lineas)
    {
        // Only the overlapping positions are processed, so extra rows on either side are ignored.
        int n = Math.Min(detalleDb.Count, lineas.Count);
        if (n <= 0)
        {
            // With nothing to pair, the header cost center defaults to 1.
            return 1;
        }

        // Maps each concept's internal number for this entry to its transfer account; the loop
        // looks it up by the detail row's Concep.
        var cuentasPorNumint = await db.Goticonceptos
            .AsNoTracking()
            .Where(g => g.Asient == asient)
            .Select(g => new { g.Numint, g.Ctatra })
            .ToDictionaryAsync(x => x.Numint, x => x.Ctatra);

        var codart = lineas
            .Select(l => l.Articulo?.CodigoArticulo?.Trim() ?? string.Empty)
            .Where(c => c.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var detaArticulos = codart.Count == 0
            ? new List<DetaArticulosModel>()
            : await db.DetaArticulos
                .AsNoTracking()
                .Where(d => codart.Contains(d.Codigo))
                .ToListAsync();

        // Keeps only the article detail with the latest FechaDesde for each code, keyed by the
        // trimmed code, ignoring case.
        var deaPorCodigo = detaArticulos
            .GroupBy(d => d.Codigo, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(d => d.FechaDesde).First())
            .ToDictionary(d => d.Codigo.Trim(), StringComparer.OrdinalIgnoreCase);

        var rubros = detaArticulos
            .Select(d => d.Rubro)
            .Distinct()
            .ToList();

        // A rubro with no cost division maps to 0, and the loop treats that as having no cost
        // center.
        var cendivPorRubro = rubros.Count == 0
            ? new Dictionary<int, short>()
            : await db.Rubros
                .AsNoTracking()
                .Where(r => rubros.Contains(r.Numero))
                .ToDictionaryAsync(r => (int)r.Numero, r => r.Cendiv ?? (short)0);

        var cuentasCendiv = cendivPorRubro.Count == 0
            ? new Dictionary<short, string?>()
            : await db.Cendivs
                .AsNoTracking()
                .Where(c => cendivPorRubro.Values.Distinct().Contains(c.Centro))
                .ToDictionaryAsync(c => c.Centro, c => c.Ctacol);

        var arcConCosExtraccion = lineas
            .Select(l => l.Articulo?.CodigoArticulo?.Trim() ?? string.Empty)
            .Where(c => c.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Collects the codes that have a ConfigAdicional row of class 10. For those codes the
        // article's own account is used on the line.
        var arcConCosSet = arcConCosExtraccion.Count == 0
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : await db.ConfigAdicional
                .AsNoTracking()
                .Where(c => c.ClaTra == 10 && arcConCosExtraccion.Contains(c.Dato))
                .Select(c => c.Dato.Trim())
                .ToHashSetAsync(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < n; i++)
        {
            var det = detalleDb[i];
            var codartLinea = lineas[i].Articulo?.CodigoArticulo?.Trim() ?? string.Empty;

            // The concept account is applied first, so it stays when none of the article rules
            // below match.
            if (cuentasPorNumint.TryGetValue(det.Concep, out var ctatra) && ctatra is > 0)
            {
                lineas[i].Cuenta = ctatra.Value;
            }

            // Lines without a code, without article detail or without a positive cost division
            // keep their concept account and current cost center.
            if (codartLinea.Length == 0 ||
                !deaPorCodigo.TryGetValue(codartLinea, out var dea) ||
                !cendivPorRubro.TryGetValue(dea.Rubro, out var cendiv) ||
                cendiv <= 0)
            {
                continue;
            }

            lineas[i].Cencos = cendiv;

            // Cuenta de renglón fijada por línea siendo/si la configuración "Siempre cuenta de
            // artículo en renglón del comprobante" está activa. De lo contrario queda la del
            // concepto/config del subconcepto.
            if (dea.CtaRenVta == true || dea.CtaRenCom == true)
            {
                lineas[i].Cuenta = dea.Cuenta;
                continue;
            }

            if (arcConCosSet.Contains(codartLinea))
            {
                lineas[i].Cuenta = dea.Cuenta;
                continue;
            }

            // Last fallback: the cost division's account column, used only when it parses as a
            // positive invariant-culture integer.
            if (cuentasCendiv.TryGetValue(cendiv, out var ctacol) &&
                int.TryParse(ctacol, NumberStyles.Integer, CultureInfo.InvariantCulture, out var cta) &&
                cta > 0)
            {
                lineas[i].Cuenta = cta;
            }
        }

        // Centro de costo de cabecera: el de la primera línea con Cuenta (preferente al que traía la cabecera).
        return detalleDb.Select((d, i) => new { i, d.Cuenta })
            .Where(x => x.Cuenta > 0 && x.i < lineas.Count)
            .Select(x => lineas[x.i].Cencos)
            .FirstOrDefault(c => c > 0);
    }

    /// <summary>
    /// Sets UnidadesPorBulto for each line from the latest article detail, in a single query for
    /// all distinct codes.
    /// </summary>
    private static async Task CompletarPresentacionArticulosAsync(
        SabioDbContext.SabioDbContext db,
        List<LineaCarritoConArticuloDTO> lineas)
    {
        var codigos = lineas
            .Select(l => l.Articulo?.CodigoArticulo?.Trim() ?? string.Empty)
            .Where(c => c.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (codigos.Count == 0)
        {
            return;
        }

        // Groups by code to find its latest FechaDesde, then joins back on code and date to read
        // Unibul for that row. A null Unibul becomes 1.
        var unidadesPorCodigo = await db.DetaArticulos
            .AsNoTracking()
            .Where(d => codigos.Contains(d.Codigo))
            .GroupBy(d => d.Codigo)
            .Select(g => new
            {
                Codigo = g.Key,
                FechaDesde = g.Max(x => x.FechaDesde)
            })
            .Join(
                db.DetaArticulos.AsNoTracking(),
                x => new { x.Codigo, x.FechaDesde },
                d => new { d.Codigo, d.FechaDesde },
                (_, d) => new { d.Codigo, d.Unibul })
            .ToDictionaryAsync(x => x.Codigo.Trim(), x => x.Unibul ?? 1m, StringComparer.OrdinalIgnoreCase);

        // Lines with no article or a blank code keep the value MapearLinea computed.
        foreach (var linea in lineas)
        {
            if (linea.Articulo is null)
            {
                continue;
            }

            var codigo = linea.Articulo.CodigoArticulo?.Trim() ?? string.Empty;
            if (codigo.Length == 0)
            {
                continue;
            }

            // A code with no detail row, or with a non-positive value, falls back to 1.
            linea.UnidadesPorBulto = unidadesPorCodigo.TryGetValue(codigo, out var unibul) && unibul > 0
                ? unibul
                : 1m;
        }
    }

    /// <summary>
    /// Builds one cart line from stored fields, treating every null number as 0. Example: price
    /// 100, discount 10, VAT 21, quantity 2 gives net 90, discount amount 10, unit VAT 18.9, unit
    /// total 108.9, PrecioFinal 121 and Subtotal 217.8.
    /// </summary>
    private static LineaCarritoConArticuloDTO MapearLinea(
    string? codart,
    string? descri,
    decimal? cantid,
    decimal? preuni,
    decimal? descue,
    decimal? iva,
    string? strdes,
    decimal? cosrep,
    DateTime fecha,
    decimal? presen,
    short? noimpr)
{
    decimal c = cantid ?? 0;
    decimal pu = preuni ?? 0;
    decimal d = descue ?? 0;
    decimal ivaP = iva ?? 0;
    decimal pren = pu * (1m - (d / 100)); // precio neto sin IVA

    return new LineaCarritoConArticuloDTO
    {
        Cantidad = c,
        Presen = presen ?? 0,
        UnidadesPorBulto =
            QuataTia.Calculators.PresentacionLineaCalculo.UnidadesPorBultoGrabado(c, presen ?? 0),
        NoImprime = (noimpr ?? 0) != 0,
        Subtotal = c * pren * (1m + (ivaP / 100)),
        Fecha = fecha,
        Articulo = new LineaArticuloDTO
        {
            CodigoArticulo = (codart ?? string.Empty).Trim(),
            Descripcion = descri ?? string.Empty,
            PrecioUnitario = pu,
            PrecioFinal = pu * (1m + (ivaP / 100)),
            Descuento = d,
            PorcentajeIVA = ivaP,
            StringDescuentos = strdes ?? string.Empty,
            CostoReposicion = cosrep ?? 0,
            MontoNeto = pren,
            MontoDtoLinea = pu - pren,
            ImpIvaUnitario = pren * ivaP / 100,
            TotIvaUnitario = pren * (1 + ivaP / 100)
        }
    };
}

    /// <summary>
    /// Builds the success response and the "A partir de" note that references the origin. Example:
    /// type "AB", number "0001-12", internal 55, non-contable gives "AB-0001-12 ID.Nro. 55", and
    /// any existing remarks are placed before it.
    /// </summary>
    private static ConsultaComprobanteImportarOrigenResponseDTO OkImportar(
        string compro,
        string nrocom,
        bool origenContable,
        short forpag,
        string? titula,
        CabeceraComprobanteNoContableDTO cab,
        List<LineaCarritoConArticuloDTO> lineas)
    {
        string sufijo = origenContable ? " Asi.Nro. " : " ID.Nro. ";
        string refOrigen = compro.Trim() + "-" + nrocom + sufijo + cab.Numint.ToString();
        string obs = cab.Observ ?? string.Empty;
        string obsApartir = string.IsNullOrWhiteSpace(obs) ? $"A partir de {refOrigen}" : $"{obs.Trim()} A partir de {refOrigen}";

        return new ConsultaComprobanteImportarOrigenResponseDTO
        {
            Success = true,
            Mensaje = "Origen importado.",
            ComproOrigen = compro.Trim(),
            NrocomOrigen = nrocom,
            OrigenEsContable = origenContable,
            Forpag = forpag,
            Titula = titula,
            ObsolmedornApartirDe = obsApartir,
            Cabecera = cab,
            Lineas = lineas
        };
    }

    /// <summary>
    /// Failure responses carry the message twice, in Mensaje and in Error.Detail, always with
    /// status 400.
    /// </summary>
    private static ConsultaComprobanteImportarOrigenResponseDTO ErrorImportar(string detail)
    {
        return new ConsultaComprobanteImportarOrigenResponseDTO
        {
            Success = false,
            Mensaje = detail,
            Error = new ErrorModelDTO
            {
                ErrorTitle = "Error",
                StatusCode = 400,
                Detail = detail
            }
        };
    }

    /// <summary>
    /// Produces a PDF for a voucher row after checking company, row and reprint permission. The PDF
    /// is returned as base64 and also stored as a temporary file.
    /// </summary>
    public async Task<ConsultaComprobanteReimprimirResponseDTO> ReimprimirAsync(ConsultaComprobanteAccionRequestDTO request)
    {
        var alias = ObtenerAlias();
        if (alias is null) return ErrorReimprimir("No se pudo identificar la empresa.");

        var ctx = await ObtenerContextoFilaAsync(alias, request.Asient, request.Tabla);
        if (ctx is null) return ErrorReimprimir("No encontramos el comprobante.");
        if (ctx.Error != null) return ErrorReimprimir(ctx.Error);
        // Passes both the general permission and the type-specific prefix together with the
        // voucher type; a false result stops before any report work.
        if (!await TienePermisoOEspecificoAsync(alias, "REIMCOMPRO", "REICOM-", ctx.Compro))
            return ErrorReimprimir("No tenés permiso para reimprimir este comprobante.");

        // Only report generation and storage are inside the try; failures in the checks above are
        // not caught here.
        try
        {
            var esContable = EsTablaContable(ctx.Tabla);
            var bytes = await _reportesService.ImprimirComprobante(
                alias, request.Asient, esContable, idtal: 0);
            // An empty or null result means the voucher has no print design, which is reported
            // apart from the generic failure.
            if (bytes is null || bytes.Length == 0)
                return ErrorReimprimir("Este comprobante no se puede reimprimir: no tiene diseño de impresión.");

            // Slashes in the type or number become dashes so the name is a single file name; a
            // missing number falls back to the entry number.
            var nombre = (ctx.Compro + "-" + (ctx.Nrocom ?? request.Asient.ToString())).Replace('/', '-') + ".pdf";
            var resp = new ConsultaComprobanteReimprimirResponseDTO
            {
                Success = true,
                Mensaje = "PDF generado correctamente.",
                PdfBase64 = Convert.ToBase64String(bytes),
            };
            resp.ArchivoId = await _archivosTemporales.GuardarAsync(alias, bytes, "application/pdf", nombre);
            resp.NombreArchivo = nombre;
            return resp;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "ConsultaComprobantesAccionesService.ReimprimirAsync");
            return ErrorReimprimir("No se pudo reimprimir el comprobante. Intentá de nuevo.");
        }
    }

    /// <summary>
    /// Returns the report name and its data as XML with schema, plus the account's mail, so a
    /// desktop client can print the voucher itself.
    /// </summary>
    public async Task<ConsultaDatosReimpresionDTO> DatosReimpresionAsync(ConsultaComprobanteAccionRequestDTO request)
    {
        var alias = ObtenerAlias();
        if (alias is null) return ErrorDatos("No se pudo identificar la empresa.");

        var ctx = await ObtenerContextoFilaAsync(alias, request.Asient, request.Tabla);
        if (ctx is null) return ErrorDatos("No encontramos el comprobante.");
        if (ctx.Error != null) return ErrorDatos(ctx.Error);
        if (!await TienePermisoOEspecificoAsync(alias, "REIMCOMPRO", "REICOM-", ctx.Compro))
            return ErrorDatos("No tenés permiso para reimprimir este comprobante.");

        try
        {
            var esContable = EsTablaContable(ctx.Tabla);
            var (reporte, datos) = await _reportesService.ArmarDatosComprobanteAsync(
                alias, request.Asient, esContable, idtal: 0);
            if (string.IsNullOrEmpty(reporte) || datos is null || datos.Tables.Count == 0)
                return ErrorDatos("Este comprobante no se puede reimprimir: no tiene diseño de impresión.");

            string? mail = null;
            // The mail is looked up only for a positive account, using a context that is disposed
            // in finally even if the query fails.
            if (ctx.Ctacte is > 0)
            {
                var db = _sabioDbContextFactory.CreateDbContext(alias);
                try
                {
                    mail = await db.Cuentas.AsNoTracking()
                        .Where(c => c.Numint == ctx.Ctacte)
                        .Select(c => c.Mail)
                        .FirstOrDefaultAsync();
                }
                finally
                {
                    if (db != null) await db.DisposeAsync();
                }
            }

            // The data set is disposed once serialized; AsegurarTiposLegibles runs before WriteXml
            // so the schema written reflects its adjusted column types.
            using (datos)
            using (var ms = new StringWriter())
            {
                SabioAPI.Services.Domain.DataSetParaEscritorio.AsegurarTiposLegibles(datos);
                datos.WriteXml(ms, XmlWriteMode.WriteSchema);
                return new ConsultaDatosReimpresionDTO
                {
                    Fastre = reporte,
                    DatosXml = ms.ToString(),
                    Mail = mail
                };
            }
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "ConsultaComprobantesAccionesService.DatosReimpresionAsync");
            return ErrorDatos("No se pudo reimprimir el comprobante. Intentá de nuevo.");
        }
    }
}
