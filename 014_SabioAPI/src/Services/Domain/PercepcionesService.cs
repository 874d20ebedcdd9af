/*
 * Calculates the perception taxes (IVA, IIBB and municipal) for a voucher and returns the amounts,
 * the bases and the screen flags. The public CalcularAsync reads the tenant alias from the user's
 * claims and loads the voucher configuration. It opens a database context for that alias and fills
 * each request line's product type and perception list from the article table, then hands off to
 * the overload. The overload builds the flags, loads the active taxes for the voucher type and the
 * customer account, resolves a delivery locality, and runs either the sales or the purchases
 * calculation. Both calculations first sum a base per tax into ImpuestoCalc accumulators and then
 * compute each tax's rate and amount; taxes with a nonzero amount become the Detalle. The
 * request's line objects are changed in place.
 */
using Comunes.Interfaces;
using Microsoft.AspNetCore.Http;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.Configuration;
using SabioDbContext;
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using static Comunes.FuncionesComunes;

namespace SabioAPI.Services.Domain;

public partial class PercepcionesService(
    IHttpContextAccessor httpContextAccessor,
    ISabioDbContextFactory sabioDbContextFactory,
    ISistemaConfigService sistemaConfigService) : IPercepcionesService
{
    private readonly IHttpContextAccessor _httpContextAccessor = httpContextAccessor;
    private readonly ISabioDbContextFactory _sabioDbContextFactory = sabioDbContextFactory;
    private readonly ISistemaConfigService _sistemaConfigService = sistemaConfigService;

    /// <summary>
    /// First "Alias" claim, lowercased; empty when there is no HTTP context, no user or no such
    /// claim, and CalcularAsync then returns an empty response.
    /// </summary>
    private string Alias => _httpContextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant() ?? string.Empty;

    public async Task<CalcularPercepcionesResponse> CalcularAsync(CalcularPercepcionesRequest request)
    {
        // Read once, because the property searches the claims again on every access.
        var alias = this.Alias;
        // A missing alias or a blank voucher code returns a default response without reading the
        // configuration or opening a database.
        if (string.IsNullOrEmpty(alias) || string.IsNullOrWhiteSpace(request.CodigoComprobante))
            return new CalcularPercepcionesResponse();

        var config = await _sistemaConfigService.GetConfigComprobanteContableAsync(alias, request.CodigoComprobante.Trim());
        // The context belongs to this method and is disposed when it returns; the overload and its
        // helpers run all their queries on it.
        using var db = _sabioDbContextFactory.CreateDbContext(alias);

        // Articles are only looked up when at least one perception flag is on and there are lines
        // to fill.
        if (AplicaPercepciones(config) && request.Lineas.Count > 0)
        {
            // Tipo de producto y lista de percepciones de cada artículo de las líneas
            var codarts = request.Lineas
                .Select(l => (l.CodArt ?? string.Empty).Trim())
                .Where(c => c.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Skips the query when every line had a blank article code.
            if (codarts.Count > 0)
            {
                // The dictionary ignores case so that codes on the lines match regardless of case;
                // the query uses the distinct, trimmed codes.
                var articulos = await db.Articulos
                    .AsNoTracking()
                    .Where(a => codarts.Contains(a.Codigo))
                    .Select(a => new { a.Codigo, a.Tippro, a.Percep })
                    .ToDictionaryAsync(x => x.Codigo, x => new { x.Tippro, x.Percep }, StringComparer.OrdinalIgnoreCase);

                foreach (var linea in request.Lineas)
                {
                    // Lines whose article is not found keep the Tippro and Percep they arrived
                    // with.
                    if (articulos.TryGetValue((linea.CodArt ?? string.Empty).Trim(), out var articulo))
                    {
                        linea.Tippro = articulo.Tippro;
                        linea.Percep = articulo.Percep;
                    }
                }
            }
        }

        // The lines now carry the Tippro and Percep values that the sales calculation filters on.
        return await CalcularAsync(db, request, config);
    }

    /// <summary>
    /// Perceptions go in a grid when the voucher's PERCEPCIONES_1 account in its autoasiento (unit 1)
    /// is a grouping account, not a postable one, and the voucher carries perceptions. In purchases
    /// without the NLP calculation the IIBB perceptions are typed in, not calculated.
    /// </summary>
    private static async Task CompletarCamposAsync(SabioDbContext.SabioDbContext db, ComprobanteConfigDTO config, bool esCompras, CalcularPercepcionesResponse resp)
    {
        // Account of the PERCEPCIONES_1 imputation for this voucher in business unit 1; null when
        // no such row exists.
        string? cuenta = await db.Autoasiento.AsNoTracking()
            .Where(a => a.Compro == config.Codigo && a.Unineg == 1 && a.Codimp == (short)FuncionesComunes.EImputaciones.PERCEPCIONES_1)
            .Select(a => a.Cuenta)
            .FirstOrDefaultAsync();
        // The grid is used only when perceptions are on, the account exists and the helper says it
        // is not imputable.
        resp.ConGrilla = config.LlevaPercepciones && !string.IsNullOrWhiteSpace(cuenta) && !RechazoChequeNotaDebitoHelper.EsImputable(cuenta);
        // In purchases, IIBB perceptions become editable only when the NLP calculation is off.
        resp.EditaPerIbr = esCompras && !config.CalculaPercepIIBBNLP;
    }

    /// <summary>
    /// True when any of the four calculation flags is set.
    /// </summary>
    private static bool AplicaPercepciones(ComprobanteConfigDTO config) =>
        config.CalculaPercepIVA ||
        config.CalculaPercepIIBB ||
        config.CalculaPercepMunicipal ||
        config.CalculaPercepIIBBNLP;

    public async Task<CalcularPercepcionesResponse> CalcularAsync(SabioDbContext.SabioDbContext db, CalcularPercepcionesRequest request, ComprobanteConfigDTO config)
    {
        // The third column doubles as the municipal one: its visibility follows the municipal flag
        // and its label switches between the two texts.
        var resp = new CalcularPercepcionesResponse
        {
            LlevaPercepciones = AplicaPercepciones(config),
            MuestraPerIva = config.CalculaPercepIVA,
            MuestraPerIbr = config.CalculaPercepIIBB || config.CalculaPercepIIBBNLP,
            MuestraPerGan = config.CalculaPercepMunicipal,
            LabelPerIva = "Perc.IVA",
            LabelPerIbr = "Perc.IIBB",
            LabelPerGan = config.CalculaPercepMunicipal ? "Perc.Mun." : "Perc.Gan."
        };

        // Runs before any early return, so the grid and edit flags are filled even when nothing is
        // calculated.
        await CompletarCamposAsync(db, config, request.EsCompras, resp);

        // An account number of zero or less means there is no customer or supplier, so only the
        // flags are returned.
        if (!AplicaPercepciones(config) || request.Cuenta <= 0)
            return resp;

        var tipcom = config.Tipo;

        // A null Tipcom is compared as 0.
        var impuestos = await db.Impuestos.AsNoTracking()
            .Where(i => (i.Tipcom ?? (short)0) == tipcom)
            .ToListAsync();

        // Active filter applied in memory; ordering by Tipo groups the Detalle rows by tax type.
        impuestos = impuestos.Where(i => i.Activo == true).OrderBy(i => i.Tipo).ToList();

        if (impuestos.Count == 0)
            return resp;

        var cuenta = await db.Cuentas.AsNoTracking()
            .Where(c => c.Numint == request.Cuenta)
            .Select(c => new { c.Regiva, c.Locali, c.Cuit, c.Regibr, c.Reggan, c.Noperc })
            .FirstOrDefaultAsync();

        // An unknown account also returns only the flags.
        if (cuenta == null)
            return resp;

        // Provincia de la cuenta; la localidad de entrega, si la hay, manda sobre ella
        var provinciaCliente = await db.Localidades.AsNoTracking()
            .Where(l => l.Numero == cuenta.Locali)
            .Select(l => (short?)l.Provin)
            .FirstOrDefaultAsync();
        // Null unless the configuration uses a delivery locality and that locality exists; the
        // provincial and municipal checks then fall back to the account's own data.
        var entrega = await ResolverEntregaAsync(db, config, request);

        // One zeroed accumulator per active tax, shared by the two passes of either calculation.
        var calc = impuestos.Select(i => new ImpuestoCalc(i)).ToList();

        if (request.EsCompras)
        {
            // Purchases only need the IIBB regime; a null regime is passed as 0.
            await CalcPorComprasAsync(db, calc, config, request, cuenta.Regibr ?? 0, provinciaCliente, entrega, resp);
        }
        else
        {
            // Null regimes and locality are passed as 0, and Noperc counts only when it is
            // explicitly true.
            await CalcPorVentasAsync(db, calc, config, request,
                cuenta.Regiva, cuenta.Locali ?? 0, cuenta.Cuit, cuenta.Regibr ?? 0, cuenta.Reggan ?? 0, cuenta.Noperc == true,
                provinciaCliente, entrega, resp);
        }

        // Taxes whose amount stayed at zero are left out; the description falls back from Descri
        // to Nombre to empty.
        resp.Detalle = calc.Where(c => c.Monto != 0).Select(c => new PercepcionLineaDTO
        {
            NumImp = c.Imp.Numero,
            Tipo = c.Imp.Tipo ?? 0,
            Cuenta = c.Imp.Cuenta ?? string.Empty,
            Descri = (c.Imp.Descri ?? c.Imp.Nombre ?? string.Empty).Trim(),
            BaseIm = c.BaseIm,
            Alicuo = c.Aliper,
            Monto = c.Monto
        }).ToList();

        return resp;
    }

    private sealed record Entrega(int Localidad, short Provincia);

    /// <summary>
    /// Per-tax accumulator: BaseIm is summed over the lines in the first pass, and Aliper and Monto
    /// are set once in the second pass.
    /// </summary>
    private sealed class ImpuestoCalc
    {
        public ImpuestoCalc(ImpuestosModel imp)
        {
            Imp = imp;
        }

        public ImpuestosModel Imp { get; }
        public decimal BaseIm { get; set; }
        public decimal Aliper { get; set; }
        public decimal Monto { get; set; }
    }

    private static async Task<Entrega?> ResolverEntregaAsync(SabioDbContext.SabioDbContext db, ComprobanteConfigDTO config, CalcularPercepcionesRequest request)
    {
        // "is not > 0" covers both null and non-positive localities.
        if (config.ConLocalidadEntrega != true || request.LocalidadEntrega is not > 0)
            return null;

        var localidad = request.LocalidadEntrega.Value;
        var provincia = await db.Localidades.AsNoTracking()
            .Where(l => l.Numero == localidad)
            .Select(l => (short?)l.Provin)
            .FirstOrDefaultAsync();

        // A locality that is not found gives no delivery at all rather than a delivery without a
        // province.
        return provincia == null ? null : new Entrega(localidad, provincia.Value);
    }

    /// <summary>
    /// Three-valued result: null when there is no delivery or the tax has no province set, so the
    /// caller falls back; otherwise whether the delivery province matches the tax.
    /// </summary>
    private static bool? AplicaProvincialPorEntrega(ImpuestosModel imp, Entrega? entrega) =>
        entrega != null && imp.Provin > 0 ? imp.Provin == entrega.Provincia : null;

    /// <summary>
    /// Same three-valued rule, applied to the tax's locality and the delivery locality.
    /// </summary>
    private static bool? AplicaMunicipalPorEntrega(ImpuestosModel imp, Entrega? entrega) =>
        entrega != null && imp.Locali > 0 ? imp.Locali == entrega.Localidad : null;

    /// <summary>Percepciones de VENTAS: IVA, IIBB y municipal sobre las líneas del comprobante.</summary>
    private static async Task CalcPorVentasAsync(
        SabioDbContext.SabioDbContext db, List<ImpuestoCalc> calc, ComprobanteConfigDTO config,
        CalcularPercepcionesRequest req,
        short regivaCli, int localiCli, string? cuitCli, short regibrCli, short regganCli, bool noperc,
        short? provinciaCliente, Entrega? entrega,
        CalcularPercepcionesResponse resp)
    {
        var dtogral = req.PordesGeneral;
        var nodiscrimino = req.NoDiscriminaIva;

        foreach (var l in req.Lineas)
        {
            // Lines with zero quantity, zero net amount or no article code add no base to any tax.
            if (l.Cantidad == 0 || l.MontoNeto == 0 || string.IsNullOrWhiteSpace(l.CodArt))
                continue;

            foreach (var c in calc)
            {
                var imp = c.Imp;
                var tipo = (ETipoImpuesto)(imp.Tipo ?? 0);
                decimal baseIm = 0;
                // The tax's Tippro list admits every product type when it is empty; when the
                // configuration restricts articles, the line's Percep list must name this tax, and
                // an empty list admits none.
                bool productoOk = EsProductoDePercepcion(l.Tippro, imp.Tippro) &&
                                  EsArticuloDePercepcion(config.PercibeArticulosPermitidos, imp.Numero, l.Percep);

                switch (tipo)
                {
                    case ETipoImpuesto.Nacional:
                        // National (IVA) taxes also require the line's IVA rate to equal the tax's
                        // rate, with a null rate read as 0.
                        if (config.CalculaPercepIVA && productoOk && l.Iva == (imp.Iva ?? 0))
                            baseIm = BaseLinea(l, dtogral, imp.Valsuj, nodiscrimino);
                        break;

                    case ETipoImpuesto.Provincial:
                        if (config.CalculaPercepIIBB && productoOk)
                            baseIm = BaseLinea(l, dtogral, imp.Valsuj, nodiscrimino);
                        break;

                    case ETipoImpuesto.Municipal:
                        if (config.CalculaPercepMunicipal && productoOk)
                            baseIm = BaseLinea(l, dtogral, imp.Valsuj, nodiscrimino);
                        break;
                }

                // Bases are summed per tax across all lines; a tax whose type or flag does not
                // match adds 0.
                c.BaseIm += baseIm;
            }
        }

        // Only positive total bases are processed; the others keep Monto and Aliper at 0.
        foreach (var c in calc.Where(x => x.BaseIm > 0))
        {
            var imp = c.Imp;

            // Skips the tax when the customer's IVA regime appears in its Nosuje comma list.
            if (EsSujetoExcluidoPercep(imp.Nosuje, regivaCli))
                continue;

            decimal monto = 0;
            decimal alicu = 0;

            switch ((ETipoImpuesto)(imp.Tipo ?? 0))
            {
                case ETipoImpuesto.Nacional:
                    if (config.CalculaPercepIVA && !noperc)
                    {
                        // When neither Ptodos nor the account's locality matches, the amount stays
                        // 0, but the base still counts toward DedNog.
                        if (imp.Ptodos == true || imp.Locali == localiCli)
                        {
                            alicu = imp.Alicuo ?? 0;
                            // Example: rate 3 on a base of 1000 gives 30.0000; with a minimum of
                            // 50 both the amount and the rate are reset to 0.
                            monto = Round4(alicu * c.BaseIm / 100);
                            AnularSiNoAlcanzaMinimo(ref monto, ref alicu, imp.Minimo ?? 0);
                        }
                        resp.RetIva += monto;
                        resp.DedNog += c.BaseIm;
                        // DedPer is the effective rate over all national taxes so far, e.g. RetIva
                        // 30 over DedNog 1000 gives 3.00.
                        if (resp.DedNog != 0) resp.DedPer = Round2(resp.RetIva / resp.DedNog * 100);
                    }
                    break;

                case ETipoImpuesto.Provincial:
                    if (config.CalculaPercepIIBB)
                    {
                        // La provincia de entrega manda; si no, padrón por CUIT o provincia de la cuenta
                        var porEntrega = AplicaProvincialPorEntrega(imp, entrega);
                        // -1 means "not in the register"; the register lookup is skipped only when
                        // the delivery province is known to differ.
                        decimal r = -1;
                        if (porEntrega != false)
                        {
                            r = await GetAlicuotaPercepPadronAsync(db, imp.Numero, cuitCli, req.Fecha);
                        }

                        // A register rate of 0 still counts as being in the register.
                        bool enPadron = r >= 0;
                        // The delivery result decides when there is one; otherwise the account's
                        // province must be known and either Ptodos, a matching province or a
                        // register entry applies.
                        bool aplica = porEntrega ?? (provinciaCliente.HasValue &&
                                                     (imp.Ptodos == true || imp.Provin == provinciaCliente || enPadron));
                        if (aplica)
                        {
                            if (enPadron)
                            {
                                // A register rate of exactly 0 leaves the amount at 0.
                                if (r != 0)
                                {
                                    alicu = r;
                                    // When the tax's Nrocmu equals the customer's IIBB regime and
                                    // Porcmu is nonzero, the rate is scaled, e.g. 3 with Porcmu 50
                                    // gives 1.5.
                                    if (imp.Nrocmu == regibrCli && (imp.Porcmu ?? 0) != 0)
                                    {
                                        alicu = alicu / 100 * (imp.Porcmu ?? 0);
                                    }
                                    monto = Round4(alicu * c.BaseIm / 100);
                                    AnularSiNoAlcanzaMinimo(ref monto, ref alicu, imp.Minimo ?? 0);
                                }
                            }
                            else if (imp.Padron != true)
                            {
                                if (imp.Alicli == true)
                                {
                                    // With Alicli, the rate and the minimum come from the
                                    // customer's IIBB regime row; if that row is missing, the
                                    // amount stays 0.
                                    var reg = await db.Regibr.AsNoTracking()
                                        .Where(x => x.Numero == regibrCli)
                                        .Select(x => new { x.Aliper, x.Minper })
                                        .FirstOrDefaultAsync();
                                    if (reg != null)
                                    {
                                        alicu = reg.Aliper ?? 0;
                                        monto = Round4(alicu * c.BaseIm / 100);
                                        AnularSiNoAlcanzaMinimo(ref monto, ref alicu, reg.Minper ?? 0);
                                    }
                                }
                                else
                                {
                                    alicu = imp.Alicuo ?? 0;
                                    if (imp.Nrocmu == regibrCli && (imp.Porcmu ?? 0) != 0)
                                    {
                                        alicu = alicu / 100 * (imp.Porcmu ?? 0);
                                    }
                                    monto = Round4(alicu * c.BaseIm / 100);
                                    AnularSiNoAlcanzaMinimo(ref monto, ref alicu, imp.Minimo ?? 0);
                                }
                            }
                        }
                        resp.RetDgr += monto;
                        resp.DedNet += c.BaseIm;
                        // DedAli is the cumulative IIBB rate, total amount over total base.
                        if (resp.DedNet != 0) resp.DedAli = Round2(resp.RetDgr / resp.DedNet * 100);
                    }
                    break;

                case ETipoImpuesto.Municipal:
                    if (config.CalculaPercepMunicipal)
                    {
                        // La localidad de entrega manda; si no, Ptodos o la localidad de la cuenta
                        bool aplica = AplicaMunicipalPorEntrega(imp, entrega) ?? (imp.Ptodos == true || imp.Locali == localiCli);
                        if (aplica)
                        {
                            if (imp.Alicli == true)
                            {
                                // Same as the IIBB case, but the rate and minimum come from the
                                // customer's Reggan regime row.
                                var reg = await db.Reggan.AsNoTracking()
                                    .Where(x => x.Numero == regganCli)
                                    .Select(x => new { x.Aliper, x.Minper })
                                    .FirstOrDefaultAsync();
                                if (reg != null)
                                {
                                    alicu = reg.Aliper ?? 0;
                                    monto = Round4(alicu * c.BaseIm / 100);
                                    AnularSiNoAlcanzaMinimo(ref monto, ref alicu, reg.Minper ?? 0);
                                }
                            }
                            else
                            {
                                alicu = imp.Alicuo ?? 0;
                                monto = Round4(alicu * c.BaseIm / 100);
                                AnularSiNoAlcanzaMinimo(ref monto, ref alicu, imp.Minimo ?? 0);
                            }
                        }
                        resp.RetGan += monto;
                        resp.DedNe2 += c.BaseIm;
                        if (resp.DedNe2 != 0) resp.DedAl2 = Round2(resp.RetGan / resp.DedNe2 * 100);
                    }
                    break;
            }

            // Written for every processed tax, so an excluded or non-applicable tax keeps its base
            // but has a zero amount.
            c.Monto = monto;
            c.Aliper = alicu;
        }
    }

    /// <summary>
    /// Percepciones de COMPRAS: sólo IIBB (NLP), con base en el descuento del comprobante.
    /// </summary>
    private static async Task CalcPorComprasAsync(
        SabioDbContext.SabioDbContext db, List<ImpuestoCalc> calc, ComprobanteConfigDTO config,
        CalcularPercepcionesRequest req,
        short regibrCli, short? provinciaCliente, Entrega? entrega,
        CalcularPercepcionesResponse resp)
    {
        // Only the IIBB NLP calculation exists for purchases; otherwise no tax gets an amount.
        if (!config.CalculaPercepIIBBNLP)
            return;

        foreach (var c in calc)
        {
            // Only provincial taxes with Valsuj 3 get a base, equal to the voucher's Descuento;
            // lines play no part here.
            if ((ETipoImpuesto)(c.Imp.Tipo ?? 0) == ETipoImpuesto.Provincial && (short)(c.Imp.Valsuj ?? 0) == 3)
                c.BaseIm += req.Descuento;
        }

        foreach (var c in calc.Where(x => x.BaseIm > 0))
        {
            var imp = c.Imp;

            // Checked against regime 0, so a tax is skipped only when its Nosuje list contains 0.
            if (EsSujetoExcluidoPercep(imp.Nosuje, 0))
                continue;

            decimal monto = 0;
            decimal alicu = 0;

            if ((ETipoImpuesto)(imp.Tipo ?? 0) == ETipoImpuesto.Provincial)
            {
                // La provincia de entrega manda; si no, Ptodos o la provincia de la cuenta
                bool aplica = AplicaProvincialPorEntrega(imp, entrega) ??
                              (provinciaCliente.HasValue && (imp.Ptodos == true || imp.Provin == provinciaCliente));
                if (aplica)
                {
                    if (imp.Alicli == true)
                    {
                        var reg = await db.Regibr.AsNoTracking()
                            .Where(x => x.Numero == regibrCli)
                            .Select(x => new { x.Aliper, x.Minper })
                            .FirstOrDefaultAsync();
                        if (reg != null)
                        {
                            alicu = reg.Aliper ?? 0;
                            monto = Round4(alicu * c.BaseIm / 100);
                            AnularSiNoAlcanzaMinimo(ref monto, ref alicu, reg.Minper ?? 0);
                        }
                    }
                    else
                    {
                        alicu = imp.Alicuo ?? 0;
                        monto = Round4(alicu * c.BaseIm / 100);
                        AnularSiNoAlcanzaMinimo(ref monto, ref alicu, imp.Minimo ?? 0);
                    }
                }
                resp.RetDgr += monto;
                resp.DedNet += c.BaseIm;
                // Unlike the sales branch, DedAli is taken from this tax alone, so with several
                // taxes the last one processed sets it.
                if (c.BaseIm != 0) resp.DedAli = Round2(monto / c.BaseIm * 100);
            }

            c.Monto = monto;
            c.Aliper = alicu;
        }
    }

    /// <summary>Base de la línea = MontoNeto*Cantidad*(1-Dtogral/100); +IVA% con Valsuj=2 si no se discrimina IVA.</summary>
    private static decimal BaseLinea(CalcularPercepcionesLineaDTO l, decimal dtogral, int? valsuj, bool esTipoB)
    {
        // Example: net 100, quantity 2 and a 10% general discount give 180; with Valsuj 2, IVA not
        // itemized and IVA 21, it becomes 217.8.
        var b = l.MontoNeto * l.Cantidad * (1 - dtogral / 100m);
        if ((short)(valsuj ?? 0) == 2 && esTipoB)
            b *= 1 + l.Iva / 100m;
        return b;
    }

    /// <summary>
    /// An empty or blank list admits every product type.
    /// </summary>
    private static bool EsProductoDePercepcion(int tipoProd, string? tiposPermitidos) =>
        ContieneId(tiposPermitidos, tipoProd, vacioEsTodos: true);

    private static bool EsArticuloDePercepcion(bool percibeArticulosPermitidos, int idImpuesto, string? listaArticulo)
    {
        // Without the article restriction, every article qualifies for every tax.
        if (!percibeArticulosPermitidos) return true;
        return ContieneId(listaArticulo, idImpuesto, vacioEsTodos: false);
    }

    private static bool EsSujetoExcluidoPercep(string? excluidos, short regivaCli)
    {
        // Parts that do not parse as short are ignored rather than failing.
        if (string.IsNullOrWhiteSpace(excluidos)) return false;
        foreach (var parte in excluidos.Split(','))
            if (short.TryParse(parte.Trim(), out var v) && v == regivaCli) return true;
        return false;
    }

    /// <summary>
    /// Example: "1, 5,x" contains 5 but not 7; a blank list returns vacioEsTodos.
    /// </summary>
    private static bool ContieneId(string? csv, int id, bool vacioEsTodos)
    {
        if (string.IsNullOrWhiteSpace(csv)) return vacioEsTodos;
        foreach (var parte in csv.Split(','))
            if (int.TryParse(parte.Trim(), out var v) && v == id) return true;
        return false;
    }

    /// <summary>Alícuota vigente del padrón (Vigdsd &lt;= fecha &lt;= Vighst, o Vighst null) por CUIT sin guiones; -1 si no hay.</summary>
    private static async Task<decimal> GetAlicuotaPercepPadronAsync(SabioDbContext.SabioDbContext db, int idImpuesto, string? cuit, DateTime fecha)
    {
        // Hyphens are stripped so the CUIT matches the register's form; an empty CUIT returns -1
        // without a query.
        var sCuit = (cuit ?? string.Empty).Replace("-", string.Empty);
        if (string.IsNullOrEmpty(sCuit)) return -1;

        // Matches on jurisdiction equal to the tax number; among the valid rows, the one with the
        // latest Vigdsd wins, and a null rate is read as 0.
        var alicuo = await db.Alicuotasper.AsNoTracking()
            .Where(a => a.Jurisd == idImpuesto && a.Cuit == sCuit && a.Vigdsd <= fecha && (a.Vighst == null || a.Vighst >= fecha))
            .OrderByDescending(a => a.Vigdsd)
            .Select(a => a.Alicuo ?? (decimal?)0)
            .FirstOrDefaultAsync();

        // No matching row gives null, reported as -1.
        return alicuo ?? -1;
    }

    /// <summary>
    /// Only an amount strictly below the minimum is cleared; with a minimum of 0, no non-negative
    /// amount is affected.
    /// </summary>
    private static void AnularSiNoAlcanzaMinimo(ref decimal monto, ref decimal alicu, decimal minimo)
    {
        if (monto < minimo)
        {
            monto = 0;
            alicu = 0;
        }
    }

    /// <summary>
    /// Halves round away from zero, e.g. 0.00005 becomes 0.0001 and 2.345 becomes 2.35 under
    /// Round2.
    /// </summary>
    private static decimal Round4(decimal v) => Math.Round(v, 4, MidpointRounding.AwayFromZero);
    private static decimal Round2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Example: a 12-character account ending in "0100" is imputable, while one ending in "0000" or
    /// of any other length is not.
    /// </summary>
    internal static bool EsCuentaImputable(string cuenta) =>
        cuenta.Length == 12 && !cuenta.EndsWith("0000", StringComparison.Ordinal);
}
