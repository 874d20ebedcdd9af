/*
 * Checks and records the work site (obra) chosen on a non-accounting voucher.
 * ControlarAlGrabarAsync runs before saving. It validates the site against the account and its
 * price list, then sums the delivery quantities per article and compares them with the remaining
 * balance. That balance comes either from invoice lines of the site's OCC vouchers or from the OCC
 * balance minus earlier deliveries. It also prompts for a key or confirmation, and splits lines
 * across invoice lines. GrabarMovObraAsync then stages the movobras row on the caller's context,
 * and AvisarExcesoAsync mails an authorized excess after saving.
 */
using System.Text;
using System.Text.Json;

using Comunes;

using Microsoft.EntityFrameworkCore;

using SabioAPI.Interfaces;

using SabioAPI.Services.Mail;

using QuataTia.DTOs.Comprobantes;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Configuration;

using SabioDbContext;

namespace SabioAPI.Services.Comprobantes;

/// <summary>
/// Control de obras en los comprobantes no contables: valida la obra elegida, controla el remito
/// contra el saldo de la obra, graba el movimiento en movobras y avisa por mail los excesos.
/// </summary>
public sealed class ObrasNoConService : ServiceErrorBase, IObrasNoConService
{
    /// <summary>
    /// Tolerancia en cantidades - los artículos suelen tener decimales, así que “no supera” se
    /// chequea con esta holgura.
    /// </summary>
    private static readonly decimal Tolerancia = 0.0001m;

    /// <summary>
    /// When this parameter has a non-blank MEMO2, saving without a site asks for its authorization
    /// key instead of a plain confirmation.
    /// </summary>
    private const string ParametroSinObra = "VALIDOOBRA";
    /// <summary>
    /// Its TEXTO1 must be filled for an excess to be authorizable at all, its key validates the
    /// excess, and its TEXTO2 is the extra mail recipient of the excess notice.
    /// </summary>
    private const string ParametroExceso = "EXCEDOCC";
    /// <summary>
    /// Confirmation code that must come back in AvisosConfirmados for the no-site confirmation to
    /// count as accepted.
    /// </summary>
    private const string CodigoSinObra = "SINOBRA";

    private const string TablaNoContables = "MOVNOCONTABLES";

    /// <summary>
    /// Formato en que Sabio imprime los números (es-AR: miles con punto, decimales con coma), para
    /// los avisos y la lista de excepciones.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Ar = System.Globalization.CultureInfo.GetCultureInfo("es-AR");

    /// <summary>
    /// Set once by the constructor; every public method except GrabarMovObraAsync creates its own
    /// context from the factory with the given alias.
    /// </summary>
    private ISabioDbContextFactory _sabioDbContextFactory;
    private ISistemaConfigService _sistemaConfigService;
    private IClavesAutorizacionService _clavesAutorizacionService;
    private IPkSequenceService _pkSequenceService;

    public ObrasNoConService(
        ISabioDbContextFactory sabioDbContextFactory,
        ISistemaConfigService sistemaConfigService,
        IClavesAutorizacionService clavesAutorizacionService,
        IPkSequenceService pkSequenceService)
    {
        _sabioDbContextFactory = sabioDbContextFactory;
        _sistemaConfigService = sistemaConfigService;
        _clavesAutorizacionService = clavesAutorizacionService;
        _pkSequenceService = pkSequenceService;
    }

    /// <summary>
    /// Lists the account's sites whose Fecven is null or not earlier than today. It also lists the
    /// site numbered incluir and the voucher type's UnicaObra (when positive) even if they have
    /// expired, and Vigente tells which are actually current. The price list description and
    /// existence are resolved per site with subqueries, so a site pointing to a missing list comes
    /// back with ListaValida false. Results are sorted by the trimmed description.
    /// </summary>
    public async Task<NoConObrasCuentaDTO> ObtenerObrasCuentaAsync(string alias, string codigoComprobante, int cuenta, int incluir)
    {
        await using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

        ComprobanteNoContableConfigDTO config = await _sistemaConfigService.GetConfigComprobanteNoContableAsync(alias, codigoComprobante);

        DateTime hoy = DateTime.Today;

        return new NoConObrasCuentaDTO
        {
            Obras = await db.Obras.AsNoTracking()
                .Where(o => o.Cuenta == cuenta
                    && (o.Fecven == null || o.Fecven.Value.Date >= hoy || o.Numint == incluir
                        || (config.UnicaObra > 0 && o.Numint == config.UnicaObra)))
                .Select(o => new NoConObraDTO
                {
                    Numint = o.Numint,
                    Descri = (o.Descri ?? string.Empty).Trim(),
                    Lispre = o.Lispre ?? 0,
                    Vigente = o.Fecven == null || o.Fecven.Value.Date >= hoy,
                    ListaDescri = db.Listaprecios.Where(l => l.Numero == o.Lispre)
                        .Select(l => l.Descri).FirstOrDefault()!.Trim(),
                    ListaValida = db.Listaprecios.Any(l => l.Numero == o.Lispre),
                })
                .OrderBy(o => o.Descri)
                .ToListAsync(),
        };
    }

    /// <summary>
    /// The first value of the result is a pending prompt, the second a message that blocks saving,
    /// and the third the authorized excess to mail later. All null means saving may go on. The
    /// method also changes the request: it may clear Obra, set Lispre and Texto1, and split or
    /// insert lines.
    /// </summary>
    public async Task<ResultadoControlObra> ControlarAlGrabarAsync(
        string alias, ComprobanteConfigDTO config, GrabarNoConRequest request, List<GrabarNoConLineaDTO> lineas, bool soloControlesDelBe = false)
    {
        // Voucher types that don't ask for a site skip every control.
        if (!config.PideObra)
        {
            return new ResultadoControlObra(null, null);
        }

        GrabarNoConCabeceraDTO cab = request.Cabecera;
        // A null, zero or negative site number is handled as "no site" below.
        int nroObra = cab.Obra ?? 0;

        await using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

        // When sites are not bound to accounts, the only check is that the chosen site still
        // exists; there is no balance control in this mode.
        if (config.ObraSinCuenta)
        {
            if (nroObra <= 0)
            {
                // Normalizing to null means GrabarMovObraAsync later only deletes and writes no
                // movobras row.
                cab.Obra = null;
                return new ResultadoControlObra(null, null);
            }
            return await db.Obras.AsNoTracking().AnyAsync(o => o.Numint == nroObra)
                ? new ResultadoControlObra(null, null)
                : new ResultadoControlObra(null, "La obra elegida ya no existe. Elegí otra o dejala sin obra.");
        }

        if (nroObra <= 0)
        {
            cab.Obra = null;
            // Back-end-only controls never raise the no-site prompt.
            if (soloControlesDelBe)
            {
                return new ResultadoControlObra(null, null);
            }
            // Only accounts that own at least one site, expired or not, get the no-site prompt.
            bool tieneObras = await db.Obras.AsNoTracking().AnyAsync(o => o.Cuenta == cab.Ctacte);
            if (!tieneObras)
            {
                return new ResultadoControlObra(null, null);
            }
            Dictionary<string, SabioDbContext.ParametrosModel> parametros =
                await _sistemaConfigService.GetParametrosAsync(alias);
            // Passing null as the key parameter makes ResolverAsync use the confirmation path
            // instead of the key path.
            bool claveSinObra = parametros.TryGetValue(ParametroSinObra, out SabioDbContext.ParametrosModel? p)
                && !string.IsNullOrWhiteSpace(p.Memo2);
            ConfirmacionRequeridaDTO? confirmacionSinObra = await ResolverAsync(alias, CodigoSinObra,
                "Grabar sin obra", "Este cliente tiene obras y no se eligió ninguna.\n¿Querés grabar el comprobante sin obra?",
                claveSinObra ? ParametroSinObra : null, request.ClavesAutorizacion, request.AvisosConfirmados);
            return new ResultadoControlObra(confirmacionSinObra, null);
        }

        var obra = await db.Obras.AsNoTracking().Where(o => o.Numint == nroObra)
            .Select(o => new { o.Cuenta, o.Lispre, o.Descri }).FirstOrDefaultAsync();
        // A site that doesn't exist and a site of another account give the same blocking message.
        if (obra == null || obra.Cuenta != cab.Ctacte)
        {
            return new ResultadoControlObra(null, "La obra elegida no es de esta cuenta. Elegí una de las obras de la cuenta o dejala sin obra.");
        }

        // The site's list must exist in Listaprecios; otherwise saving is blocked before the list
        // is copied to the header.
        bool listaValida = await db.Listaprecios.AsNoTracking().AnyAsync(l => l.Numero == obra.Lispre);
        if (!listaValida)
        {
            return new ResultadoControlObra(null,
                $"La obra {(obra.Descri ?? string.Empty).Trim()} no tiene una lista de precios válida (lista {obra.Lispre}). " +
                $"Corregila en la obra o elegí otra.");
        }
        // The header's price list is overwritten with the site's list whenever a valid site is
        // chosen.
        cab.Lispre = obra.Lispre.Value;

        // Keeps the first three letters or digits of ValidaAplicacionXObra, upper-cased. For
        // example, " oc-c1" gives "OCC". An empty result turns the balance control off.
        string codOcc = CodigoComprobante(config.ValidaAplicacionXObra);
        // The balance control only runs on vouchers not yet numbered (Numint not positive) and
        // outside back-end-only mode.
        if (soloControlesDelBe || cab.Numint > 0 || codOcc.Length == 0)
        {
            return new ResultadoControlObra(null, null);
        }

        /// Lo que el remito lleva por artículo (se puede scanear el mismo código varias veces).
        var cantidadPorArticulo = lineas.Where(l => !string.IsNullOrWhiteSpace(l.Codart) && l.Cantid > 0)
            .GroupBy(l => l.Codart!.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => (Cantid: g.Sum(l => l.Cantid), Denom: (g.First().Descri ?? string.Empty).Trim()),
                StringComparer.OrdinalIgnoreCase);
        // Lines with blank article code or non-positive quantity are ignored. For example, "ab1" 3
        // and "AB1 " 2 become one entry keyed "ab1" with 5, using the first line's description. If
        // nothing remains, there is nothing to control.
        if (cantidadPorArticulo.Count == 0)
        {
            return new ResultadoControlObra(null, null);
        }

        /// Comprobantes de la obra que no están anulados.
        var movimientosObra = db.Movobras.AsNoTracking();
        // The join finds this site's non-cancelled vouchers with the OCC code; their Asient values
        // locate the invoices and their Nrocom values feed the messages.
        var movimientosContables = db.Movnocontables.AsNoTracking();
        var asientosConSaldo = await movimientosObra
            .Join(movimientosContables, mo => mo.Nummov, m => m.Numint, (mo, m) => new { mo, m })
            .Where(x => x.mo.Numobr == nroObra && x.m.Compro == codOcc && x.m.Fecanu == null)
            .Select(x => new { x.m.Asient, x.m.Nrocom })
            .ToListAsync();
        // Rows without Asient can't be matched to invoices, but their numbers still appear in the
        // excess message.
        List<int> asientos = asientosConSaldo.Where(o => o.Asient != null).Select(o => o.Asient!.Value).ToList();

        var facturas = await FacturasAplicadasALaObraAsync(db, asientos, codOcc, cantidadPorArticulo.Keys.ToList());

        /// Los artículos sin factura se controlan contra el saldo de la OCC.
        List<string> sinFactura = cantidadPorArticulo.Keys.Where(a => !facturas.ContainsKey(a)).ToList();
        // Articles with no invoice line fall back to the OCC balance; the query is skipped when
        // every article has invoices.
        var saldoOcc = sinFactura.Count > 0
            ? await SaldoOccMenosRemitosAsync(db, nroObra, codOcc, sinFactura)
            : new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

        var excedidos = new StringBuilder();
        foreach (var (articulo, req) in cantidadPorArticulo)
        {
            // With invoices, only positive line balances are summed, so an over-delivered line
            // does not reduce the others. For example, 4, -1 and 3 give 7. Otherwise the OCC
            // balance applies, read as 0 when the article is absent.
            bool tieneOcc = facturas.TryGetValue(articulo, out List<LineaFactura>? tramo);
            decimal saldo = tieneOcc
                ? tramo!.Where(f => f.Saldo > 0).Sum(f => f.Saldo)
                : saldoOcc.GetValueOrDefault(articulo);

            /// Si la cantidad del remito supera el saldo, se excede el saldo de la obra.
            if (req.Cantid > saldo + Tolerancia)
            {
                // With a balance of 7, a quantity of 7.00005 passes because of Tolerancia, while
                // 7.001 is listed here as exceeded.
                excedidos.AppendLine($"{articulo} {req.Denom}: cantidad {N(req.Cantid)}, saldo de {(tieneOcc ? "la factura" : codOcc)} {N(saldo)}");
            }
        }

        ExcesoObraAutorizado? exceso = null;
        if (excedidos.Length > 0)
        {
            // The OCC numbers shown in messages are distinct and formatted; when none formats to
            // text, the bare code is used.
            string comprobantesOcc = string.Join(", ",
                asientosConSaldo.Select(o => NroVisible(o.Nrocom)).Where(n => n.Length > 0).Distinct());

            if (comprobantesOcc.Length == 0)
            {
                comprobantesOcc = codOcc;
            }

            Dictionary<string, SabioDbContext.ParametrosModel> parametros = await _sistemaConfigService.GetParametrosAsync(alias);
            // Without a key configured on EXCEDOCC, the excess cannot be prompted for and saving
            // is blocked with the detail.
            if (!parametros.TryGetValue(ParametroExceso, out SabioDbContext.ParametrosModel? claveExceso) || string.IsNullOrWhiteSpace(claveExceso.Texto1))
            {
                return new ResultadoControlObra(null,
                    $"La cantidad supera el saldo de la obra ({comprobantesOcc}) y no se puede autorizar: el parámetro EXCEDOCC " +
                    $"no tiene la clave (TEXTO1). Bajá la cantidad o pedí que configuren la clave.\n{excedidos.ToString().Trim()}");
            }
            // The excess always goes through EXCEDOCC's key; a missing or invalid key returns the
            // prompt and stops here, before any line is split.
            ConfirmacionRequeridaDTO? autorizacion = await ResolverAsync(alias, ParametroExceso,
                "Remito excedido de la obra",
                $"La cantidad supera el saldo de la obra ({comprobantesOcc}).\n{excedidos.ToString().Trim()}\n\n¿Autorizás el remito excedido?",
                ParametroExceso, request.ClavesAutorizacion, request.AvisosConfirmados);
            if (autorizacion != null)
            {
                return new ResultadoControlObra(autorizacion, null);
            }

            string ocurrencia = $"remito excedido de OCC {comprobantesOcc}";
            // Once authorized, the occurrence text is stored on the header, cut to 250 characters,
            // and the excess is returned for AvisarExcesoAsync after saving.
            cab.Texto1 = ocurrencia.Length <= 250 ? ocurrencia : ocurrencia[..250];
            exceso = new ExcesoObraAutorizado(nroObra, cab.Texto1, excedidos.ToString().Trim());
        }

        /// Cada artículo del remito se aplica contra las facturas de la obra.
        foreach ((string art, List<LineaFactura> facturas2) in facturas)
        {
            // Splitting runs with or without an excess; articles with no invoice lines keep their
            // lines unchanged.
            AplicarRemitoAFactura(lineas, art, facturas2);
        }

        return new ResultadoControlObra(null, null, exceso);
    }

    /// <summary>
    /// Lista de precios sin obra de cada renglón pedido, según el COMPOR de su comprobante.
    /// </summary>
    public async Task<Dictionary<int, short>> ListasRemitosSinObraAsync(string alias, IReadOnlyCollection<int> renglones)
    {
        var listas = new Dictionary<int, short>();
        // An empty request returns an empty map without opening a context.
        if (renglones.Count == 0)
        {
            return listas;
        }

        await using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
        // Numbers are queried in chunks of 1000 so each Contains becomes a bounded IN list.
        // Numbers not found are absent from the result, and 0 means the voucher's COMPOR gives no
        // no-site list.
        foreach (int[] tramo in renglones.Chunk(1000))
        {
            var compores = await db.Movnocontables.AsNoTracking()
                .Where(m => tramo.Contains(m.Numint))
                .Select(m => new { m.Numint, m.Compor })
                .ToListAsync();
            foreach (var c in compores)
            {
                listas[c.Numint] = ListaSinObraDelCompor(c.Compor);
            }
        }
        return listas;
    }

    /// <summary>
    /// Facturas de la obra con su saldo por artículo: lo trasladado menos lo ya entregado.
    /// </summary>
    private static async Task<Dictionary<string, List<LineaFactura>>> FacturasAplicadasALaObraAsync(
        SabioDbContext.SabioDbContext db, List<int> occs, string codOcc, List<string> articulos)
    {
        List<(int Asient, short Reglon, string Codart)> aplicaciones = [];

        var transportado = await db.Moncmovvigenmple.AsNoTracking()
            .Where(t => t.Prefijo == codOcc && t.Numint == 0 && t.Prenum == 0 && t.Fecanu == null
                && occs.Contains(t.Asient!.Value) && t.Artcod != null && articulos.Contains(t.Artcod))
            .Select(t => new { Asient = t.Asient!.Value, Reglon = t.Mreglon ?? (short)1, t.Artcod, t.Cantid })
            .ToListAsync();

        // Deliveries point at a transported line through Pasient/Preglon. The ordering by date
        // (Fechaprog when Fechaene is set, otherwise Fecha or Fechaprog), asient and line is done
        // in memory after the query.
        var entregado = (await db.Movnoconamples.AsNoTracking()
            .Where(f => occs.Contains(f.Pasient) && f.Prefijo == codOcc && f.Numint == 0 && f.Prenum == 0
                && f.Fecanu == null && articulos.Contains(f.Artcod))
            .Select(f => new
            {
                Asient = f.Pasient,
                Reglon = f.Preglon ?? (short)1,
                Codart = f.Artcod,
                Cantid = f.Cantid ?? 0m,
                Fecha = f.Fechaene == null ? (f.Fecha ?? f.Fechaprog) ?? DateTime.MinValue : f.Fechaprog ?? DateTime.MinValue,
            })
            .ToListAsync())
            .OrderBy(f => f.Fecha).ThenBy(f => f.Asient).ThenBy(f => f.Reglon)
            .ToList();

        // Each (asient, line) starts at its transported quantity, with null read as 0.
        var pendiente = new Dictionary<(int, short), decimal>();
        foreach (var t in transportado)
        {
            pendiente[(t.Asient, t.Reglon)] = t.Cantid.GetValueOrDefault();
        }
        foreach (var f in entregado)
        {
            if (aplicaciones.Any(a => a.Asient == f.Asient && a.Reglon == f.Reglon && string.Equals(a.Codart.Trim(), f.Codart.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            // Each delivery subtracts from its line. For example, 10 transported with deliveries
            // of 3 and 4 leaves 3. Deliveries whose line was not transported create entries that
            // the loop below never reads.
            pendiente[(f.Asient, f.Reglon)] = pendiente.GetValueOrDefault((f.Asient, f.Reglon)) - f.Cantid;
        }

        var facturas = new Dictionary<string, List<LineaFactura>>(StringComparer.OrdinalIgnoreCase);
        // Invoice lines are grouped per trimmed article in asient-then-line order, which is the
        // order AplicarRemitoAFactura fills them.
        foreach (var t in transportado.OrderBy(t => t.Asient).ThenBy(t => t.Reglon))
        {
            decimal saldoFac = pendiente.GetValueOrDefault((t.Asient, t.Reglon));
            if (t.Artcod is null)
            {
                continue;
            }
            string art = t.Artcod.Trim();
            if (!facturas.TryGetValue(art, out List<LineaFactura>? lista))
            {
                lista = [];
                facturas[art] = lista;
            }
            lista.Add(new LineaFactura { Asient = t.Asient, Reglon = t.Reglon, Saldo = saldoFac });
        }

        return facturas;
    }

    /// <summary>
    /// Saldo de la OCC por artículo: trasladado menos lo devuelto y lo ya entregado en remitos.
    /// </summary>
    private static async Task<Dictionary<string, decimal>> SaldoOccMenosRemitosAsync(
        SabioDbContext.SabioDbContext db, int obra, string codOcc, List<string> articulos)
    {
        /// Movimientos de la obra en ese comprobante.
        var movimientos = db.Movnocontables.AsNoTracking()
            .Where(m => m.Prefijo == codOcc && m.Prenum == 0 && m.Fecanu == null && m.Asient != null)
            .Join(db.Movobras.AsNoTracking().Where(mo => mo.Numobr == obra), m => m.Numint, mo => mo.Nummov, (m, mo) => m.Asient);

        // The site's voucher query is not materialized here and is sent as a subquery in both
        // reads. Transported lines with Grilla2 "OCC" add to the balance, and any other Grilla2
        // subtracts.
        var lineas = await db.Moncmovvigenmple.AsNoTracking()
            .Where(m => m.Prefijo == codOcc && m.Numint == 0 && m.Prenum == 0 && m.Fecanu == null && m.Asient != null
                && m.Artcod != null && articulos.Contains(m.Artcod) && movimientos.Contains(m.Asient.Value))
            .Select(m => new { Codart = m.Artcod!, EsOcc = m.Grilla2 == "OCC", m.Cantid })
            .ToListAsync();

        /// Lo de remitos anteriores.
        var detalles = await db.Moncmovvigenpple.AsNoTracking()
            .Where(m => movimientos.Contains(m.Prenum!.Value) && m.Artcod != null && articulos.Contains(m.Artcod))
            .Select(m => new { Codart = m.Artcod!, EsOcc = m.Grilla3 == "OCC", m.Cantid })
            .ToListAsync();

        // Earlier delivery details, linked through Prenum, join the same list; Grilla3 "OCC" adds
        // and any other value subtracts.
        lineas.AddRange(detalles);

        // The sum is taken per trimmed article. For example, +10 (OCC), -2 (other) and -3
        // (delivery) give 5. Articles with no rows are absent and read as 0 by the caller.
        return lineas.GroupBy(f => f.Codart.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key,
                g => g.Sum(f => f.EsOcc ? f.Cantid.GetValueOrDefault() : -f.Cantid.GetValueOrDefault()));
    }

    /// <summary>
    /// Reparte la cantidad del remito entre las facturas empezando por la primera, aplicando en
    /// cada una lo que cabe en su saldo.
    /// </summary>
    private static void AplicarRemitoAFactura(List<GrabarNoConLineaDTO> lineas, string art, List<LineaFactura> facturas)
    {
        /// La cantidad que ya se aplicó cierra esa línea - si no, se aplica dos veces.
        foreach (LineaFactura f in facturas)
        {
            // Balances can drop to zero or below here, and such invoice lines are then skipped by
            // the loop.
            f.Saldo -= lineas.Where(l => l.OrigenAsient == f.Asient && l.OrigenReglon == f.Reglon).Sum(l => l.Cantid);
        }

        /// Cada tramo aplicado es una línea con su origen.
        List<GrabarNoConLineaDTO> renglones = lineas.Where(l => string.Equals(l.Codart?.Trim(), art, StringComparison.OrdinalIgnoreCase)
            && l.OrigenAsient <= 0 && l.Cantid > 0).ToList();

        // The index and the remaining balance persist across lines of the same article, so each
        // line continues where the previous one stopped.
        int idx = 0;
        decimal saldo = facturas.Count > 0 ? facturas[0].Saldo : 0m;
        foreach (GrabarNoConLineaDTO renglon in renglones)
        {
            decimal aAplicar = renglon.Cantid;
            bool primero = true;
            // Pieces split off a line are inserted right after it, keeping their order.
            int posInsert = lineas.IndexOf(renglon) + 1;
            while (aAplicar > Tolerancia && idx < facturas.Count)
            {
                // An exhausted invoice line moves on to the next; when no lines remain, the loop
                // ends with quantity left over.
                if (saldo <= Tolerancia)
                {
                    if (++idx >= facturas.Count)
                    {
                        break;
                    }
                    saldo = facturas[idx].Saldo;
                    continue;
                }
                // Take a line of 10 with balances 4 and 8. The original line becomes 4 from the
                // first invoice line, and a copy of 6 from the second is inserted after it. That
                // leaves 2 on the second invoice line for the next line.
                decimal aplicado = Math.Min(aAplicar, saldo);

                GrabarNoConLineaDTO linea;
                if (primero)
                {
                    linea = renglon;
                    primero = false;
                }
                else
                {
                    linea = Copiar(renglon);
                    lineas.Insert(posInsert++, linea);
                }
                linea.Cantid = aplicado;
                linea.OrigenAsient = facturas[idx].Asient;
                linea.OrigenReglon = facturas[idx].Reglon;

                aAplicar -= aplicado;
                saldo -= aplicado;
            }
            // A leftover copy is only made when some piece was assigned; if nothing fit, the
            // original line stays whole, with its quantity and no origin.
            if (aAplicar > Tolerancia && !primero)
            {
                /// Lo que no entra en ninguna factura queda en una línea del remito sin origen.
                GrabarNoConLineaDTO resto = Copiar(renglon);
                resto.Cantid = aAplicar;
                resto.OrigenAsient = 0;
                resto.OrigenReglon = 0;
                lineas.Insert(posInsert, resto);
            }
        }
    }

    private static GrabarNoConLineaDTO Copiar(GrabarNoConLineaDTO linea)
    {
        // Copies the line through a JSON round-trip, then resets Numint so the copy doesn't carry
        // the original's number.
        GrabarNoConLineaDTO copia = JsonSerializer.Deserialize<GrabarNoConLineaDTO>(JsonSerializer.Serialize(linea))!;
        copia.Numint = 0;
        return copia;
    }

    /// <summary>
    /// Lista de precios para el comprobante sin obra.
    /// </summary>
    private static async Task<short> ListaSinObraAsync(SabioDbContext.SabioDbContext db, ComprobanteConfigDTO config, int cuenta)
    {
        /// Lista configurada a mano por comprobante - es la que manda. Si no existe más, se cae a la regla.
        if (config.ListaSinObra > 0
            && await db.Listaprecios.AsNoTracking().AnyAsync(l => l.Numero == config.ListaSinObra))
        {
            return config.ListaSinObra;
        }

        var cue = await db.Cuentas.AsNoTracking().Where(c => c.Numint == cuenta)
            .Select(c => new { c.Catego, c.Numer1, c.Numer2 }).FirstOrDefaultAsync();
        if (cue == null)
        {
            return 1;
        }

        short claveCta = config.CampoCtaParaListaPorDefecto switch
        {
            0 => (short)0,
            1 => cue.Numer1 ?? 0,
            _ => cue.Numer2 ?? 0,
        };
        List<ListapreciosModel> permitidas = await ListasPreciosComprobanteService.PermitidasAsync(db,
            cue.Catego ?? 0,
            config.SoloSubePrecio,
            config.SoloListasXTipoPresupuesto ? config.EsPresupuesto : null,
            null);

        List<short> habilitadas = permitidas.Select(l => l.Numero).ToList();
        if (claveCta > 0 && habilitadas.Contains(claveCta))
        {
            return claveCta;
        }
        short menor = habilitadas.Where(n => n > 0).DefaultIfEmpty((short)0).Min();
        if (menor > 0)
        {
            return menor;
        }
        return claveCta > 0 ? claveCta : (short)1;
    }

    /// <summary>
    /// Resuelve un control con la clave de autorización del parámetro o, sin parámetro, con una
    /// confirmación. Devuelve null si el control ya está resuelto.
    /// </summary>
    private async Task<ConfirmacionRequeridaDTO?> ResolverAsync(
        string alias, string codigo, string titulo, string mensaje,
        string? parametroClave, IReadOnlyDictionary<string, string>? claves, IReadOnlyCollection<string>? confirmados)
    {
        if (parametroClave != null)
        {
            // The parameter name is matched case-insensitively, and a missing name yields a
            // default pair whose Value is null, which means no key was sent.
            string? clave = claves?.FirstOrDefault(k => string.Equals(k.Key, parametroClave, StringComparison.OrdinalIgnoreCase)).Value;
            if (clave == null)
            {
                // No key sent returns a prompt asking for it; a sent key is checked by the key
                // service, and an invalid one returns the prompt with its error.
                return new ConfirmacionRequeridaDTO { Codigo = codigo, Titulo = titulo, Mensaje = mensaje, ParametroClave = parametroClave };
            }
            ResultadoClave resultado = await _clavesAutorizacionService.ValidarAsync(alias, parametroClave, clave);
            return resultado.Valida
                ? null
                : new ConfirmacionRequeridaDTO { Codigo = codigo, Titulo = titulo, Mensaje = mensaje, ParametroClave = parametroClave, ErrorClave = resultado.Mensaje };
        }

        // Without a key parameter, the control counts as resolved only when its code is among the
        // confirmed notices, compared case-insensitively.
        bool confirmado = confirmados?.Any(c => string.Equals(c, codigo, StringComparison.OrdinalIgnoreCase)) == true;
        return confirmado ? null : new ConfirmacionRequeridaDTO { Codigo = codigo, Titulo = titulo, Mensaje = mensaje };
    }

    /// <summary>
    /// Graba (o borra, si la obra quedó sin elegir) la fila de movobras del comprobante.
    /// </summary>
    public async Task GrabarMovObraAsync(SabioDbContext.SabioDbContext db, ComprobanteConfigDTO config, int nummov, int? obra)
    {
        // Nothing happens for types that don't ask for a site or for a voucher without a number.
        if (!config.PideObra || nummov <= 0)
        {
            return;
        }

        /// Un movobras por comprobante.
        List<MovobrasModel> anteriores = await db.Movobras.Where(m => m.Nummov == nummov).ToListAsync();
        if (anteriores.Count > 0)
        {
            // Existing rows are always removed first, so changing or clearing the site leaves at
            // most one row for the voucher.
            db.Movobras.RemoveRange(anteriores);
        }
        // With a null or non-positive site, only the delete is staged.
        if (obra is not > 0)
        {
            return;
        }
        // The changes are only staged on the caller's context, and saving them is left to the
        // caller.
        db.Movobras.Add(new MovobrasModel
        {
            Numint = await _pkSequenceService.GetNextAsync<MovobrasModel>(db),
            Nummov = nummov,
            Numobr = obra.Value,
        });
    }

    /// <summary>
    /// Avisa por Sabio Mail que la cantidad entregada superó el saldo de la obra (parámetro EXCEDOCC).
    /// Si falla, el remito queda grabado igual y se devuelve el texto del problema.
    /// </summary>
    public async Task<string?> AvisarExcesoAsync(string alias, ComprobanteConfigDTO config, int numint, ExcesoObraAutorizado exceso)
    {
        // Every failure, exceptions included, becomes a returned message instead of a throw, since
        // the voucher is already saved when this runs.
        try
        {
            await using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

            MovnocontablesModel? cab = await db.Movnocontables.AsNoTracking()
                .Where(m => m.Numint == numint).FirstOrDefaultAsync();
            if (cab == null)
            {
                return "El remito quedó grabado, pero no se encontró para armar el aviso de exceso.";
            }

            var cuenta = await db.Cuentas.AsNoTracking().Where(c => c.Numint == cab.Ctacte)
                .Select(c => new { c.Nombre, c.Mail }).FirstOrDefaultAsync();

            Dictionary<string, SabioDbContext.ParametrosModel> parametros = await _sistemaConfigService.GetParametrosAsync(alias);
            string mailCliente = (cuenta?.Mail ?? string.Empty).Trim();
            // The two candidate recipients are the account's mail and the TEXTO2 of EXCEDOCC, both
            // trimmed.
            string mailPersona = parametros.TryGetValue(ParametroExceso, out SabioDbContext.ParametrosModel? claveExceso)
                ? (claveExceso.Texto2 ?? string.Empty).Trim() : string.Empty;

            if (mailCliente.Length == 0 && mailPersona.Length == 0)
            {
                return "El remito quedó grabado, pero no hay mail del cliente ni de la persona del parámetro EXCEDOCC (TEXTO2) para avisar el exceso.";
            }

            /// La dirección de respuesta de Sabio Mail es el correo de la empresa.
            parametros.TryGetValue("SMTPSERVER", out SabioDbContext.ParametrosModel? smtp);
            // Without a usable reply address, no mail is sent and a message is returned.
            string? replyTo = ReplyTo(smtp);
            if (string.IsNullOrWhiteSpace(replyTo))
            {
                return "El remito quedó grabado, pero no se mandó el aviso de exceso: falta la dirección de respuesta " +
                       "de Sabio Mail (correo de la empresa).";
            }

            // The client is the main recipient when it has a mail. The parameter's person gets a
            // copy only when both exist and differ, and becomes the main recipient when the client
            // has none.
            string para = mailCliente.Length > 0 ? mailCliente : mailPersona;
            string cc = mailCliente.Length > 0 && mailPersona.Length > 0 && !mailPersona.Equals(mailCliente, StringComparison.OrdinalIgnoreCase)
                ? mailPersona : string.Empty;

            string nro = NroVisible(cab.Nrocom);
            // The subject uses the voucher type's description, or the voucher code when it is
            // blank.
            string descri = string.IsNullOrWhiteSpace(config.Descripcion) ? cab.Compro : config.Descripcion.Trim();
            string asunto = $"{descri} {nro} excedido";

            string cuerpo = await ArmarCuerpoExcesoAsync(db, cab, cuenta?.Nombre, exceso, nro);

            /// En pruebas se reemplazan los destinatarios y no va copia.
            bool esPruebas = Afip.AfipAmbienteHelper.EsTesting(db);
            // In testing, the helper decides recipient, subject and body, and the copy is dropped.
            var (paraFinal, asuntoFinal, cuerpoFinal) = Mail.FenriTecPruebasHelper.Resolver(esPruebas, para, asunto, cuerpo, null, false);
            string paraParaEnvio = paraFinal;
            string ccFinal = esPruebas ? string.Empty : cc;
            // The sender name is the SMTPSERVER parameter's Descri, or a fixed default name when
            // it is blank.
            string nombreFrom = string.IsNullOrWhiteSpace(smtp?.Descri) ? "MelvaZa" : smtp.Descri.Trim();
            FenriTecParametrosHelper ph = new(replyTo, nombreFrom);
            /// El envío va en un hilo aparte.
            string resultado = await Task.Run(() => FuncionesComunes.SendFenriTec(ph, paraParaEnvio, ccFinal, string.Empty,
                asuntoFinal, cuerpoFinal, "", null, "", false)).ConfigureAwait(false);

            // Only a result equal to "OK", in any case, counts as success; any other text is
            // appended to the message with its leading dashes removed.
            return string.Equals(resultado, "OK", StringComparison.OrdinalIgnoreCase)
                ? null
                : "El remito quedó grabado, pero no se pudo enviar el aviso de exceso. " + (string.IsNullOrWhiteSpace(resultado) ? string.Empty : resultado.TrimStart('-'));
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "ObrasNoConService.AvisarExcesoAsync: numint {Numint}", numint);
            return "El remito quedó grabado, pero no se pudo enviar el aviso de exceso: " + ex.Message;
        }
    }

    /// <summary>
    /// Builds the plain-text body from several parts. It starts with the occurrence text, voucher,
    /// date (today if missing), client, the site if found, and transport data if any. It then adds
    /// the observation, the article lines except child lines, in Orden then Numint order, and the
    /// excess detail when present.
    /// </summary>
    private static async Task<string> ArmarCuerpoExcesoAsync(
        SabioDbContext.SabioDbContext db, MovnocontablesModel cab, string? nombreCuenta, ExcesoObraAutorizado exceso, string nro)
    {
        var cuerpo = new StringBuilder();
        cuerpo.AppendLine(exceso.Texto);
        cuerpo.AppendLine($"Comprobante: {cab.Compro} {nro}");
        cuerpo.AppendLine($"Fecha: {(cab.Fecha ?? DateTime.Today):dd/MM/yyyy}");
        cuerpo.AppendLine($"Cliente: {cab.Ctacte} - {(nombreCuenta ?? string.Empty).Trim()}");

        string? nombreObra = await db.Obras.AsNoTracking().Where(o => o.Numint == exceso.Obra)
            .Select(o => o.Descri).FirstOrDefaultAsync();
        if (nombreObra != null)
        {
            cuerpo.AppendLine($"Obra: {exceso.Obra} - {nombreObra.Trim()}");
        }

        MovtransporteModel? transporte = await db.Movtransporte.AsNoTracking().Where(t => t.Nummov == cab.Numint).FirstOrDefaultAsync();
        if (transporte != null)
        {
            cuerpo.AppendLine($"Transporte: {transporte.Numtra}");
            cuerpo.AppendLine($"Chofer: {transporte.Numcho}");
            cuerpo.AppendLine($"Vehículo: {transporte.Numveh}");
        }
        cuerpo.AppendLine($"Observación: {cab.Observ}");

        cuerpo.AppendLine("Artículos:");
        var renglones = await db.Detmovnoconart.AsNoTracking()
            .Where(d => d.Numero == cab.Numint && d.Eshijo != true)
            .OrderBy(d => d.Orden).ThenBy(d => d.Numint)
            .Select(d => new { d.Codart, d.Descri, d.Cantid })
            .ToListAsync();
        foreach (var r in renglones)
        {
            cuerpo.AppendLine($"  {r.Codart.Trim()} {(r.Descri ?? string.Empty).Trim()}  cantidad {N(r.Cantid.GetValueOrDefault())}");
        }

        if (exceso.Detalle.Length > 0)
        {
            cuerpo.AppendLine("Exceso:");
            cuerpo.AppendLine(exceso.Detalle);
        }

        return cuerpo.ToString().Trim();
    }

    /// <summary>
    /// La dirección de respuesta de Sabio Mail: MEMO2 del parámetro SMTPSERVER o, si no tiene, TEXTO1.
    /// </summary>
    private static string? ReplyTo(ParametrosModel? smtp)
    {
        // Each candidate address is used only if it contains "@"; returning null makes
        // AvisarExcesoAsync skip the mail.
        if (smtp == null)
        {
            return null;
        }
        if (!string.IsNullOrWhiteSpace(smtp.Memo2) && smtp.Memo2.Contains('@'))
        {
            return smtp.Memo2.Trim();
        }
        return !string.IsNullOrWhiteSpace(smtp.Texto1) && smtp.Texto1.Contains('@') ? smtp.Texto1.Trim() : null;
    }

    /// <summary>
    /// The balance is mutable so AplicarRemitoAFactura can reduce it, while Asient and Reglon are
    /// copied into the lines' origin fields.
    /// </summary>
    private sealed class LineaFactura
    {
        public int Asient { get; init; }
        public short Reglon { get; init; }
        public decimal Saldo { get; set; }
    }

    private static string CodigoComprobante(string? valor)
    {
        var sb = new StringBuilder();
        foreach (char c in (valor ?? string.Empty).Trim().ToUpperInvariant())
        {
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(c);
            }
            if (sb.Length == 3)
            {
                break;
            }
        }
        return sb.ToString();
    }

    private static string NroVisible(string? nrocom)
    {
        string digitos = (nrocom ?? string.Empty).Trim();
        // Values shorter than 13 characters are returned trimmed as they are.
        if (digitos.Length < 13)
        {
            return digitos;
        }
        // Character 12, then the first four, then the next eight are used, and anything past 13
        // characters is dropped. For example, "0001000001231" gives "1-0001-00000123".
        return $"{digitos[12]}-{digitos.Substring(0, 4)}-{digitos.Substring(4, 8)}";
    }

    /// <summary>
    /// Lista de precios sin obra del COMPOR (LISXSINOBRA), si el comprobante pide obra.
    /// </summary>
    private static short ListaSinObraDelCompor(string? compor)
    {
        // Returns 0 unless PIDEOBRA is "SI", and a bare PIDEOBRA key counts as "SI". For example,
        // "PIDEOBRA;LISXSINOBRA=3" gives 3, "PIDEOBRA=NO;LISXSINOBRA=3" gives 0, and a non-numeric
        // list gives 0.
        if (!ValorCompor(compor, "PIDEOBRA").Equals("SI", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }
        return short.TryParse(ValorCompor(compor, "LISXSINOBRA"), out short lis) ? lis : (short)0;
    }

    private static string ValorCompor(string? compor, string codigo)
    {
        if (string.IsNullOrEmpty(compor))
        {
            return string.Empty;
        }

        // Entries are separated by semicolons. The first key matching case-insensitively wins, and
        // a key without "=" yields "SI".
        foreach (string parametro in compor.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int igual = parametro.IndexOf('=');
            string clave = (igual < 0 ? parametro : parametro[..igual]).Trim();
            if (!clave.Equals(codigo, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            return igual >= 0 ? parametro[(igual + 1)..].Trim() : "SI";
        }

        return string.Empty;
    }

    /// <summary>
    /// Up to four decimals without trailing zeros, a comma as decimal separator and no thousands
    /// grouping. For example, 1234.5 gives "1234,5".
    /// </summary>
    private static string N(decimal v) => v.ToString("0.####", Ar);
}
