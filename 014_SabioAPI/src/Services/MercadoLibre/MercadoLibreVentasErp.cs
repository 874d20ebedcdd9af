using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.Comprobantes;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Comprobantes;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.Cuentas.ABM;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.MercadoLibre;
using SabioDbContext;

namespace SabioAPI.Services.MercadoLibre;

/// <summary>
/// Lleva una venta de MercadoLibre a los comprobantes del cliente del ERP indicado por su alias, por los
/// servicios de los módulos del propio ERP: el pedido, la factura, el cobro y la nota de crédito.
/// </summary>
public sealed partial class MercadoLibreVentasErp
{
    private ISabioDbContextFactory dbFactory;
    private IComprobantesNoContablesService nocon;
    private IComprobantesContablesService contables;
    private ICuentasService cuentas;
    private IComprobantesBorradoCascadaService borrado;
    private ISistemaConfigService sistema;
    private ICobrosPagosService cobros;
    private IListasPreciosComprobanteService listasComprobante;
    private IHttpContextAccessor http;

    internal const short LibIvaNinguno = 3;

    public MercadoLibreVentasErp(
        ISabioDbContextFactory dbFactory,
        IComprobantesNoContablesService nocon,
        IComprobantesContablesService contables,
        ICuentasService cuentas,
        IComprobantesBorradoCascadaService borrado,
        ISistemaConfigService sistema,
        ICobrosPagosService cobros,
        IListasPreciosComprobanteService listasComprobante,
        IHttpContextAccessor http)
    {
        this.dbFactory = dbFactory;
        this.nocon = nocon;
        this.contables = contables;
        this.cuentas = cuentas;
        this.borrado = borrado;
        this.sistema = sistema;
        this.cobros = cobros;
        this.listasComprobante = listasComprobante;
        this.http = http;
    }

    // Códigos AFIP de la condición frente al IVA.
    private const short AfipInscripto = 1;
    private const short AfipExento = 4;
    private const short AfipConsumidorFinal = 5;
    private const short AfipMonotributo = 6;

    /// <summary>Marca con la que el puente reconoce, en el ERP, lo que grabó.</summary>
    public static string Marca(string ventaId)
        => $"ML:{ventaId}";

    /// <summary>
    /// El número de un comprobante para mostrar: el código y, si el nro trae al menos 12 dígitos, el punto de
    /// venta (los 4 primeros) y el número (los 8 siguientes).
    /// </summary>
    public static string Numero(string compro, string? nrocom)
        => !string.IsNullOrWhiteSpace(nrocom) && nrocom.Trim().Length >= 12
            ? $"{compro.Trim()} {nrocom.Trim()[..4]}-{nrocom.Trim().Substring(4, 8)}"
            : compro.Trim();

    /// <summary>
    /// Entra una venta de ML como un pedido nocontable. Es reentrable: repetida devuelve el pedido ya grabado,
    /// sin duplicar.
    /// </summary>
    /// <param name="alias">Cliente del ERP donde se graba (resuelto por el llamador, no derivado del token).</param>
    public async Task<MercadoLibreGrabado> EntrarAsync(string alias, MercadoLibreVentaDTO venta, MercadoLibreReglasDTO reglas, CancellationToken ct = default)
    {
        // One context per call, bound to the alias; the caller resolves which ERP client receives
        // the sale.
        await using var db = dbFactory.CreateDbContext(alias);

        // Re-entry check: a pedido whose Observa holds this sale's mark means the sale was already
        // entered, so the stored compro and number come back and nothing is written again.
        var existente = await db.Movnocontables.AsNoTracking()
            .Where(m => m.Observa == MercadoLibreVentasErp.Marca(venta.Id))
            .Select(m => new { m.Compro, m.Nrodoc })
            .FirstOrDefaultAsync(ct);
        if (existente != null)
            return new MercadoLibreGrabado(existente.Compro.Trim(), existente.Nrodoc, SinMover: true);

        // Stock is never moved by the pedido, whatever the rules say; every line is recorded with
        // MueveStock false.
        var reglasDe = reglas with { ControlaStock = false };
        var marca = MercadoLibreVentasErp.Marca(venta.Id);
        var compro = await ComprobantePedidoAsync(db, reglasDe, ct)
            ?? throw new InvalidOperationException("No hay un comprobante de pedido configurado para las ventas de ML.");
        // Only lines with an article code count; free-text lines get no supplier row further down.
        var codigos = venta.Renglones.Where(r => r.Codart != null).Select(r => r.Codart!.Trim()).ToList();
        // The rule's list is kept only if the comprobante offers it; otherwise the comprobante's
        // default list is used, for example rule 3 with lists 1 and 2 offered and 2 as default
        // gives 2.
        var lispre = ListaDelPedido(reglasDe.ListaPrecio,
            await listasComprobante.GetOpcionesAsync(alias, compro, ct: ct));
        var grabado = await nocon.GrabarConDetalleAsync(new GrabarNoConRequest(
            Compro: compro,
            Fecha: venta.Fecha,
            Codcli: venta.CodcliNombre,
            Vendedor: reglasDe.Vendedor,
            Nrocom: venta.Pedido,
            Observa: marca,
            Enviara: venta.Comprador.Dir,
            Descue: 0,
            Detalle: venta.Renglones.Select((r, i) => new GrabarNoConLineaDTO
            {
                Orden = (short)(i + 1),
                Codart = r.Codart,
                Descri = r.Descri,
                Cantid = r.Cantid,
                Preuni = r.Preuni,
                Iva = r.Iva,
                Descue = 0,
                Cosrep = r.Cosrep,
                Lispre = lispre,
                Impint = r.Impint,
                Unimed = r.Unimed,
                NumintOrigen = r.Numint,
                Peso = r.Peso,
                Nrobul = r.Nrobul,
                DiscriminaIva = venta.DiscriminaIvaCliente,
                MueveStock = reglasDe.ControlaStock && r.Codart != null
            }).ToList(),
            Tiempo: venta.HoraVenta,
            Tieent: venta.VendedorId,
            Tiecob: venta.CobradorId,
            Estado: await EstadoDelPedidoAsync(alias, compro, reglasDe),
            UsaPrecioDelComprobante: venta.DiscriminaIvaCliente,
            Fecesc: venta.FecesPlan),
            userId: 1, ct);

        // The pedido is marked as edited by user 1 straight after it is recorded, before its flags
        // are adjusted.
        await nocon.MarcarComoEditadoAsync(grabado.Numint, 1, ct);

        // The header is read again with tracking so Reprog and Contro can be set on the row just
        // written; if it is not found, the flags are left as they are.
        var completar = await db.Movnocontables.FirstOrDefaultAsync(m => m.Numint == grabado.Numint, ct);
        if (completar != null) { completar.Reprog = true; completar.Contro = false; await db.SaveChangesAsync(ct); }

        // los códigos del pedido que todavía no tienen proveedor se dan de alta con el de las reglas
        if (codigos.Count > 0)
        {
            // The existing-supplier query matches codes exactly, but the Except that follows
            // ignores case, so a code that differs only in case from an existing one is not added
            // twice.
            var ya = await db.Artprov.Where(a => codigos.Contains(a.Artnum)).Select(a => a.Artnum).ToListAsync(ct);
            db.Artprov.AddRange(codigos.Except(ya, StringComparer.OrdinalIgnoreCase)
                .Select(c => new ArtprovModel { Artnum = c, Prov = reglasDe.ProveedorStub, Precar = venta.Fecha }));
            await db.SaveChangesAsync(ct);
        }

        // The reply carries the pedido's compro and number; SinMover marks that no stock was
        // moved.
        return new MercadoLibreGrabado(compro, grabado.Nrodoc, SinMover: true);
    }

    /// <summary>
    /// La lista del pedido: la que manda la regla (o la 1), y, si el comprobante ofrece listas y esa no está
    /// entre ellas, <b>la marcada por defecto</b>.
    /// </summary>
    internal static short ListaDelPedido(short? deLaRegla, ListasPreciosComprobanteDTO ofrecidas)
    {
        // With no list in the rule, list 1 is used.
        short lista = deLaRegla ?? 1;
        // If the lookup failed, offers no lists or already includes the chosen one, the chosen
        // list stands.
        if (!ofrecidas.Success || ofrecidas.Cabecera.Count == 0
            || ofrecidas.Cabecera.Any(l => l.Numero == lista))
            return lista;

        // A default of zero or less means none is marked, so the chosen list is kept even though
        // it is not offered.
        return ofrecidas.PorDefecto > 0 ? ofrecidas.PorDefecto : lista;
    }

    /// <summary>
    /// Qué estado le corresponde al <b>pedido</b>: el primero de los estados que la factura configurada
    /// permite y que el pedido muestra. Sin factura o sin estados permitidos, 0.
    /// </summary>
    private async Task<short> EstadoDelPedidoAsync(string alias, string pedido, MercadoLibreReglasDTO reglas)
    {
        // Without an invoice comprobante in the rules there is no allowed state to match, so the
        // pedido gets state 0.
        if (string.IsNullOrWhiteSpace(reglas.ComprobanteFactura))
            return 0;

        var frente = await sistema.GetConfigComprobanteContableAsync(alias, reglas.ComprobanteFactura.Trim());
        if (string.IsNullOrWhiteSpace(frente.EstadoPermitido))
            return 0;

        var config = await sistema.GetConfigComprobanteNoContableAsync(alias, pedido);
        return EstadoDelPedido(config.MuestraEstados, frente.EstadoPermitido);
    }

    internal static short EstadoDelPedido(string? muestraElPedido, string? pideLaFactura)
    {
        // The invoice's order decides the result: the first state it allows that the pedido also
        // shows. For example, shows "2,5" and allows "5,2" gives 5; no common state gives 0.
        var original = Numeros(muestraElPedido);
        return Numeros(pideLaFactura).FirstOrDefault(original.Contains);
    }

    /// <summary>Los números positivos de una lista de estados separada por comas.</summary>
    private static List<short> Numeros(string? texto)
        => (texto ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => short.TryParse(t, out var n) ? n : (short)0).Where(n => n > 0).ToList();

    /// <summary>
    /// Lee todas las reglas entre comprobantes configuradas. El Texto1 puede traer varias reglas separadas
    /// por punto y coma, así que se las separa y se las junta sin repetir.
    /// </summary>
    internal static async Task<List<string>> ReglasComprobantesAsync(SabioDbContext.SabioDbContext db, CancellationToken ct = default)
    {
        // Every REGLACOMPR row is read; a null Texto1 adds no rules.
        var textos = await db.Parametros.AsNoTracking().Where(p => p.Codigo == "REGLACOMPR").Select(p => p.Texto1).ToListAsync(ct);
        // Duplicates are removed ignoring case, so "PED->FAC" and "ped->fac" from different rows
        // count once.
        return textos
            .SelectMany(t => (t ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// «¿Hay regla que lleve de este comprobante a este otro?», sin importar mayúsculas ni el relleno
    /// de los códigos.
    /// </summary>
    internal static bool HayRegla(IEnumerable<string> reglas, string origen, string destino)
        => reglas.Contains($"{origen.Trim()}->{destino.Trim()}", StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// El aviso para quien configura: que es su regla la que falta, no el puente.
    /// </summary>
    internal static string FaltaRegla(string pedido, string factura)
        => $"Falta la regla {pedido.Trim()}→{factura.Trim()} entre comprobantes: sin ella la factura no da por cumplido el pedido y su stock queda comprometido. Elegí otra factura en Ajustes o pedí que agreguen la regla.";

    /// <summary>
    /// El comprobante para el pedido: el de las reglas, o, si no hay, entre los nocontables de tipo 1 el PEW,
    /// el PED o el primero.
    /// </summary>
    internal static async Task<string?> ComprobantePedidoAsync(SabioDbContext.SabioDbContext db, MercadoLibreReglasDTO reglas, CancellationToken ct)
    {
        // A configured pedido comprobante wins and is used as it is, without checking that it
        // exists.
        if (!string.IsNullOrWhiteSpace(reglas.ComprobantePedido))
            return reglas.ComprobantePedido.Trim();

        var conocidos = await db.Comprobantes.AsNoTracking()
            .Where(c => c.Tabla == "MOVNOCONTABLES" && c.Tipo == 1)
            .Select(c => c.Codigo)
            .ToListAsync(ct);
        // Codes are trimmed before comparing because stored codes may be padded.
        var candidatos = conocidos.Select(c => c.Trim()).ToList();
        // Preference order is PEW, then PED, then any type-1 nocontable; with none at all the
        // result is null and EntrarAsync throws.
        return candidatos.FirstOrDefault(c => c == "PEW")
            ?? candidatos.FirstOrDefault(c => c == "PED")
            ?? candidatos.FirstOrDefault();
    }

    /// <summary>
    /// Una forma de pago de contado: la primera cuyo nombre dice «contado», o la 1.
    /// </summary>
    internal static async Task<short> FormaContadoAsync(SabioDbContext.SabioDbContext db, CancellationToken ct)
    {
        // All payment forms are loaded and filtered in memory because the name match ignores case.
        var formas = await db.Formpa.AsNoTracking().Select(f => new { f.Codigo, f.Nombre }).ToListAsync(ct);
        // With no name containing "contado", code 1 is returned even if no form has that code.
        return formas.FirstOrDefault(f => (f.Nombre ?? "").Contains("contado", StringComparison.OrdinalIgnoreCase))?.Codigo ?? 1;
    }

    /// <summary>
    /// Si la cuenta discrimina el IVA: por su condición 1 o por lo que diga su condición en Regiva.
    /// </summary>
    internal static async Task<bool> DiscriminaAsync(SabioDbContext.SabioDbContext db, int cuenta, CancellationToken ct)
    {
        // A missing account gives Regiva 0, which falls through to the Regiva lookup below.
        var regiva = await db.Cuentas.AsNoTracking().Where(c => c.Numint == cuenta).Select(c => c.Regiva).FirstOrDefaultAsync(ct);
        // Condition 1 always discriminates; any other condition needs Disiva true, and a null or
        // missing Disiva counts as false.
        return regiva == 1 || (await db.Regiva.AsNoTracking().Where(r => r.Numero == regiva).Select(r => r.Disiva).FirstOrDefaultAsync(ct)) == true;
    }

    /// <summary>
    /// La cuenta del comprador en el ERP del cliente, con sus datos fiscales.
    /// </summary>
    private async Task<(int Numint, string Condo)> CuentaAsync(SabioDbContext.SabioDbContext db, MercadoLibreVentaDTO venta, MercadoLibreReglasDTO reglas, CancellationToken ct)
    {
        // condiva stays 0: the lookup result below is not assigned, so the quick-create request
        // always carries IVA condition 0.
        var condiva = 0m;
        var texto = venta.CondicionVentaDescri ?? venta.CondicionIva;
        if (!string.IsNullOrWhiteSpace(texto))
            await sistema.TraerDatoGeneralAsync("Regiva", "Numero", "Condo", "IvaNombre", texto, connectionString: null, ct: ct);

        var alta = new CuentaAltaRapidaRequest
        {
            Documento = venta.DocNro,
            TipoDocumento = venta.DocTipo,
            RazonSocial = venta.CodcliNombre,
            Direccion = venta.Comprador.Dir,
            Localidad = venta.Comprador.Localidad,
            CodigoPostal = venta.Comprador.CodigoPostal,
            Vendedor = reglas.Vendedor,
            IvaCondi = condiva,
        };

        // Only the first 100 client accounts are searched, so a buyer beyond that page is not
        // found and a new account is created.
        var todas = await cuentas.BuscarCuentas(new BuscarCuentaRequest { Tipcta = "C", NroRegistros = 100 }, ct);
        // The document number is matched first and the business name only as a fallback, without
        // case sensitivity.
        var existente = todas.Lista.FirstOrDefault(c => (c.Cuit ?? "").Trim() == venta.DocNro)
            ?? todas.Lista.FirstOrDefault(c => c.RazonSocial.Trim().Equals(venta.CodcliNombre.Trim(), StringComparison.OrdinalIgnoreCase));
        if (existente != null)
        {
            var modificada = await cuentas.ModificarCuentaPorNumint(
                new ModificarCuentaPorNumintRequest { Numint = existente.Numint, Modi = alta }, 1, ct);
            // If the update fails, the code goes on to create a new account rather than reuse the
            // existing one.
            if (modificada.Exitoso)
                return (existente.Numint, modificada.Objeto?.Condo ?? "");
        }

        // Reached when no account matched or the update failed; a failed creation stops the
        // invoice before anything is recorded.
        var creada = await cuentas.AltaCuentaRapida('C', alta, ct);
        if (!creada.Exitoso || creada.Objeto == null)
            throw new InvalidOperationException($"No pude localizar la cuenta de ML «{venta.CodcliNombre}»: {creada.Mensaje}");

        return (creada.Objeto.Numint, creada.Objeto.Condo);
    }

    /// <summary>
    /// Factura una venta de ML como venta normal del ERP: la factura sale de los renglones del pedido por el
    /// grabado de comprobantes contables, y el cobro por ML se emite con <b>EmitirPago</b>, que trae el CAE.
    /// <para>
    /// <b>Una falla después de la factura deja la factura</b>: si AFIP no da el CAE, queda asentada y hay que
    /// sacarle el CAE aparte.
    /// </para>
    /// </summary>
    public async Task<MercadoLibreGrabado> FacturarAsync(string alias, MercadoLibreVentaDTO venta, MercadoLibreReglasDTO reglas, CancellationToken ct = default)
    {
        string compro;
        string nrodoc;
        // The first context is disposed before the payment is issued, so the invoice is saved
        // independently of the receipt step.
        await using (var db = dbFactory.CreateDbContext(alias))
        {
            var (cuenta, condo) = await CuentaAsync(db, venta, reglas, ct);
            var marca = MercadoLibreVentasErp.Marca(venta.Id);

            // If the sale was entered more than once, the newest pedido carrying the mark is
            // invoiced.
            var cab = await db.Movnocontables.AsNoTracking()
                .Where(m => m.Observa == marca).OrderByDescending(m => m.Numint).FirstOrDefaultAsync(ct)
                ?? throw new InvalidOperationException($"No encontré el pedido de la venta {venta.Pedido} del cliente {alias}.");

            var detalle = await db.Detmovnoconart.AsNoTracking().Where(d => d.Numint == cab.Numint).OrderBy(d => d.Orden).ToListAsync(ct);
            var codigos = detalle.Select(d => d.Codart.Trim()).ToList();
            var discrimina = await DiscriminaAsync(db, cuenta, ct);
            // Stock flags are keyed by trimmed code; codes missing from Articulos fall back to
            // moving stock through GetValueOrDefault(..., true).
            var mueve = (await db.Articulos.AsNoTracking()
                .Where(a => codigos.Contains(a.Codigo))
                .ToListAsync(ct))
                .ToDictionary(a => a.Codigo.Trim(), a => a.Muestk.GetValueOrDefault());
            // The user comes from the request's UserId claim; with no request, no claim or a
            // non-numeric value it is user 1.
            var userId = (int)(http.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value is { } u ? int.TryParse(u, out var n) ? n : 1 : 1);
            // If no talonario is found for the letter, the invoice letter's AFIP value is used in
            // its place.
            var talonario = await ComprobanteLetraTalonarioHelper.TalonarioParaLetraAsync(db, reglas.ComprobantePedido, reglas.ComprobanteFactura, marca, emitible: false, discrimina: discrimina, ct: ct)
                ?? ComprobanteLetraTalonarioHelper.LetraAFIP(reglas.ComprobanteFactura);

            var grabado = await contables.GrabarVenComAsync(new GrabarVenComRequest
            {
                Compro = reglas.ComprobanteFactura.Trim(),
                Talonario = talonario,
                Fecha = venta.Fecha,
                Cuenta = cuenta,
                Condo = condo,
                FormaDePago = await FormaContadoAsync(db, ct),
                Vendedor = reglas.Vendedor,
                DiscriminaIva = discrimina,
                Observa = marca,
                Estado = reglas.EstadoFactura ?? 0,
                Comen1 = venta.Comprador.Dir,
                Tiency = venta.VendedorId,
                Tiecob = venta.CobradorId,
                Renglones = detalle.Select((d, i) => new GrabarVenComLineaDTO
                {
                    Orden = (short)(i + 1),
                    Codart = d.Codart.Trim(),
                    Descri = d.Descri,
                    Cantid = d.Cantid ?? 0,
                    Preuni = d.Preuni ?? 0,
                    Iva = d.Iva ?? 0,
                    Descue = d.Descue ?? 0,
                    Strdes = d.Strdes,
                    Lispre = d.Lispre > 0 ? d.Lispre : (short)1,
                    Cosrep = d.Cosrep ?? 0,
                    Impint = d.Impint ?? 0,
                    Cencos = d.Cencos > 0 ? d.Cencos : (short)1,
                    Ubicar = d.Ubicar > 0 ? d.Ubicar : 1,
                    Presen = d.Presen is { } pr && pr > 0 ? pr : 1m,
                    DiscriminaIva = discrimina,
                    MueveStock = mueve.GetValueOrDefault(d.Codart.Trim(), true),
                    NumintOrigen = d.Numint
                }).ToList()
            }, userId: userId, ct);

            // The invoice is marked as recorded to productivo only when its number parses as an
            // integer; otherwise that step is skipped.
            if (int.TryParse(grabado.Nrodoc, out var numero))
                await contables.MarcarComprobanteComoGrabadoAProductivoAsync(grabado.Numint, numero, talonario, ct);

            compro = grabado.Compro.Trim();
            nrodoc = grabado.Nrodoc;
        }

        var formateado = Pesos(venta.Importe);
        // A missing buyer document is sent as "0" in the payment.
        var documento = VSql.ElegirCampo(venta.DocNro, "0");
        // Rough AFIP condition: a DNI always means final consumer; otherwise the IVA text decides
        // between exempt and monotributo, and everything else counts as registered.
        var afip = venta.DocTipo == "DNI" ? AfipConsumidorFinal
            : venta.CondicionIva.Contains("EXENTO", StringComparison.OrdinalIgnoreCase) ? AfipExento
            : venta.CondicionIva.Contains("MONOTRIBUTO", StringComparison.OrdinalIgnoreCase) ? AfipMonotributo
            : AfipInscripto;

        await using (var db = dbFactory.CreateDbContext(alias))
        {
            // When this ERP has no Regiva row with that AFIP code, the counter-sale condition from
            // the rules is used, and if it has no AFIP code either, registered is used.
            if (!await db.Regiva.AsNoTracking().AnyAsync(r => r.CodigoAfip == afip, ct))
            {
                if (!reglas.CondicionVenta.HasValue)
                    throw new InvalidOperationException("Este ERP tiene cargadas las condiciones ante IVA de la numeración de AFIP y la de Mercado Libre no está entre ellas: definí la condición de venta de mostrador.");
                afip = (await db.Regiva.AsNoTracking().Where(r => r.Numero == reglas.CondicionVenta.Value).Select(r => r.CodigoAfip).FirstOrDefaultAsync(ct)) ?? AfipInscripto;
            }
        }

        // The payment is issued after the invoice is saved, so a failure here leaves the invoice
        // in place without a CAE.
        var recibo = await cobros.EmitirPagoAsync(alias, new EmitirPagoRequest
        {
            Compro = compro,
            Nrodoc = nrodoc,
            Valores = [new PagoEnTipoDoc { TipoAplicacion = HabilitacionesConstantes.Tarjetas, Nrotar = reglas.TarjetaML, Importe = venta.Importe }],
            MarcaBase = MercadoLibreVentasErp.Marca(venta.Id),
            Vendedor = reglas.Vendedor,
            CbteAsociadoTipo = 6,
            CbteAsociadoClase = "B",
            CbteAsociadoPv = 17,
            // un error de la API sale como excepción y la factura queda hecha
            AnularSiHayError = false,
            RequiereAutorizacion = false,
            RegistrarRecibo = false,
            Pagos = [new PagoRealizado { Documento = documento, Desdoc = venta.Fecha.Date, Fecha = venta.Fecha.Date, Importe = venta.Importe }]
        }, 1, ct);

        // A non-null ErrorApi stops the process after invoicing; the message directs the CAE to be
        // requested separately rather than invoicing again.
        if (recibo.ErrorApi != null)
            throw new InvalidOperationException(
                $"Facturé la letra de la venta {venta.Pedido}, pero AFIP no dio el CAE: {recibo.ErrorApi}. Queda asentada; hay que volver a sacarle el CAE desde Notas de débito en lugar de reemitir la venta.");

        var cae = recibo.CaeEmitido?.Cae;

        await using var conf = dbFactory.CreateDbContext(alias);
        // FirstAsync throws if the invoice row is missing; the one with the highest entry number
        // is taken.
        var movcon = await conf.Movcontables.Where(m => m.Compro == compro && m.Nrodoc == nrodoc).OrderByDescending(m => m.Asient).FirstAsync(ct);

        // Suma is the invoice's net amount, while SumaTexto formats the sale amount, so the two
        // can differ.
        return new MercadoLibreGrabado(compro, nrodoc, Suma: movcon.Impneto, SumaTexto: formateado, Cae: cae);
    }

    /// <summary>
    /// Cobra uno de los comprobantes de la venta con los medios que trae, por el cobro de comprobantes del ERP.
    /// </summary>
    public async Task<MercadoLibreGrabado> CobrarAsync(string alias, MercadoLibreVentaDTO venta, MercadoLibreReglasDTO reglas, CancellationToken ct = default)
    {
        await using var db = dbFactory.CreateDbContext(alias);
        // Only payment methods with a positive amount are collected, each passed as code and
        // amount.
        return await ComprobantesCobrablesHelper.CobrarComprobanteAsync(
            db, cobros, dbFactory, alias, venta, reglas, http, ct,
            medio: b => b.Importe > 0,
            valores: b => (b.Codigo, b.Importe));
    }

    /// <summary>
    /// Emite la nota de crédito de una devolución, asociada a la factura de la venta. Los renglones salen de
    /// los de la factura: con el IVA incluido en el precio si la cuenta no lo discrimina, y sólo los que
    /// quedan con cantidad. Con un importe dado, la nota no mueve stock.
    /// </summary>
    public async Task<MercadoLibreGrabado> NotaCreditoAsync(string alias, MercadoLibreVentaDTO venta, MercadoLibreReglasDTO reglas, CancellationToken ct = default, IReadOnlyDictionary<string, decimal>? cantidades = null, bool mueveStock = true, string? clave = null, string? porque = null, decimal? importe = null)
    {
        await using var db = dbFactory.CreateDbContext(alias);

        // The account's condo comes from the sale's client, while the note's account comes from
        // the invoice entry.
        var csf = await cuentas.GetFichaCuentaAsync(venta.CodcliNumint, esclien: true, userId: 1, ct: ct);
        // Without an explicit key, the sale's invoice key must be set; a missing invoice stops the
        // process before anything is written.
        var fac = await cobros.GetFacturaACobrarAsync(clave ?? venta.ClaveFactura!, ct)
            ?? throw new InvalidOperationException($"No encontré la factura {venta.Factura} del cliente {alias}.");

        // la letra y la serie, de la propia factura
        var comproOrigen = reglas.ComprobanteFactura.Trim();
        // A comprobante without Tcbte is treated as series "C".
        var serieOrigen = await db.Comprobantes.AsNoTracking().Where(c => c.Codigo == comproOrigen).Select(c => c.Tcbte).FirstOrDefaultAsync(ct) ?? "C";
        var compro = (await db.Cbteserie.AsNoTracking()
            .Where(s => s.Clasif == serieOrigen && s.Letra == fac.Letra)
            .Select(s => s.Compro).ToListAsync(ct)).FirstOrDefault(c => c != null)?.Trim()
            ?? throw new InvalidOperationException($"No tengo una nota «{serieOrigen} {fac.Letra}» configurada para los de la factura {venta.Factura}.");
        // The invoice's own talonario is preferred if the note uses it; otherwise the lowest
        // numbered active one not flagged as cancelled is used.
        var talonario = (await db.Talonarios.AsNoTracking()
            .Where(t => t.Compro == compro && t.Hasta > 0)
            .OrderBy(t => t.Numero).ToListAsync(ct))
            .FirstOrDefault(t => t.Numero == fac.Talonario) // el de la factura, si la nota lo tiene
            ?? await db.Talonarios.AsNoTracking()
                .Where(t => t.Compro == compro && t.Hasta > 0 && t.Anulado.Length != 1)
                .OrderBy(t => t.Numero).FirstOrDefaultAsync(ct)
            ?? throw new InvalidOperationException($"¡No hay numeración asignada para el comprobante «{compro}»!");

        // The note takes the invoice's document date, then its comprobante date, and only then the
        // sale date.
        var desdocFac = fac.Desdoc ?? fac.Fechacbt ?? venta.Fecha;
        var movcon = await db.Movcontables.AsNoTracking().Where(m => m.Asient == fac.Asient).OrderByDescending(m => m.Asient).FirstOrDefaultAsync(ct);
        if (movcon == null)
            throw new InvalidOperationException($"No encontré el asiento de la factura {venta.Factura} del cliente {alias}.");

        var marca = MercadoLibreVentasErp.Marca(venta.Id);
        var discrimina = await DiscriminaAsync(db, movcon.Cuenta, ct);
        var userId = (int)(http.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value is { } u ? int.TryParse(u, out var n) ? n : 1 : 1);

        // Only sale lines ("V") of the invoice's entry and comprobante are copied.
        var detalle = await db.Detmovcontables.AsNoTracking().Where(d => d.Asient == fac.Asient && d.Compro == fac.Compro && d.Codven == "V").OrderBy(d => d.Orden).ToListAsync(ct);
        var renglones = detalle.Select((d, i) => new GrabarVenComLineaDTO
        {
            Orden = (short)(i + 1),
            Codart = d.Codart.Trim(),
            Descri = d.Descri,
            Cantid = d.Cantid,
            Iva = d.Iva ?? 0,
            // sin discriminar, el precio vuelve con el IVA del renglón incluido
            Preuni = discrimina
                ? d.Preuni ?? 0
                : System.Math.Round((d.Preuni ?? 0) * (1 + (d.Iva ?? 0) / 100m), 4, System.MidpointRounding.AwayFromZero),
            Descue = d.Descue ?? 0,
            Strdes = d.Strdes,
            Lispre = d.Lispre > 0 ? d.Lispre : (short)1,
            Cosrep = d.Cosrep ?? 0,
            Impint = d.Impint ?? 0,
            Cencos = 1,
            Ubicar = d.Ubicar > 0 ? d.Ubicar : 1,
            Presen = d.Presen is { } pr && pr > 0 ? pr : 1m,
            DiscriminaIva = discrimina,
            MueveStock = mueveStock && !importe.HasValue && d.Afestk != 0
        }).ToList();
        // With explicit quantities, any code not listed gets 0 and is dropped; codes must match
        // the trimmed article code exactly.
        if (cantidades != null)
            foreach (var l in renglones)
                l.Cantid = cantidades.GetValueOrDefault(l.Codart, 0m);
        // Lines are renumbered after the filter so the order stays 1, 2, 3 with no gaps.
        renglones = renglones.Where(l => l.Cantid > 0).Select((l, i) => { l.Orden = (short)(i + 1); return l; }).ToList();

        var grabado = await contables.GrabarVenComAsync(new GrabarVenComRequest
        {
            Compro = compro,
            Talonario = talonario.Numero,
            // misma fecha que la factura
            Fecha = desdocFac.Date,
            Cuenta = movcon.Cuenta,
            Condo = csf.Condo,
            FormaDePago = fac.Codpag,
            // el vendedor con el que la factura asentó
            Vendedor = fac.Vendedor ?? await db.Movcontables.AsNoTracking().Where(m => m.Asient == fac.Asient).Select(m => m.Vendedor).FirstOrDefaultAsync(ct) ?? reglas.Vendedor,
            DiscriminaIva = discrimina,
            // la clave de la factura: el vínculo que convierte esto en una nota del comprobante
            Clave = clave ?? venta.ClaveFactura,
            ImporteAsociado = importe ?? venta.Importe,
            Observa = marca,
            Contro = true,
            Renglones = renglones
        }, userId: userId, ct);

        // The note's number is taken as the talonario's next number minus one, read before the
        // note was recorded.
        await contables.MarcarComprobanteComoGrabadoAProductivoAsync(grabado.Numint, talonario.Proxfac - 1, talonario.Numero, ct);

        return new MercadoLibreGrabado(compro, grabado.Nrodoc);
    }

    public async Task<string> AnularPedidoAsync(string alias, MercadoLibreVentaDTO venta, CancellationToken ct = default)
    {
        if (venta.PedidoNumint is not > 0)
            return "La venta no entró al ERP como pedido.";

        await using var db = dbFactory.CreateDbContext(alias);
        var cab = await db.Movnocontables.AsNoTracking()
            .Where(m => m.Numint == venta.PedidoNumint)
            .Select(m => new { m.Compro, m.Fecanu })
            .FirstOrDefaultAsync(ct);
        if (cab is null)
            return "El pedido de la venta no está en el ERP.";
        // Ya anulado: no hay nada que deshacer.
        if (cab.Fecanu != null)
            return null;

        var tipo = await db.Comprobantes.AsNoTracking()
            .Where(c => c.Codigo == cab.Compro).Select(c => c.Tipo).FirstOrDefaultAsync(ct);
        return await borrado.AnularRecuperarAsync(alias, venta.PedidoNumint.Value, "MOVNOCONTABLES", cab.Compro.Trim(), tipo, true);
    }

    /// <summary>
    /// ¿Tiene CAE el comprobante de ese asiento?
    /// </summary>
    public async Task<bool> TieneCaeAsync(string alias, int asiento, CancellationToken ct = default)
    {
        await using var db = dbFactory.CreateDbContext(alias);
        // A CAE counts only when Cae_Id is present and positive; an unknown entry gives false.
        return await db.Movcontables.AsNoTracking().AnyAsync(m => m.Asient == asiento && m.Cae_Id != null && m.Cae_Id > 0, ct);
    }

    /// <summary>Un importe en pesos, con los decimales sólo si los tiene.</summary>
    internal static string Pesos(decimal importe)
        => "$ " + importe.ToString(importe % 1 == 0 ? "#,0" : "#,0.00", System.Globalization.CultureInfo.GetCultureInfo("es-AR"));
}
