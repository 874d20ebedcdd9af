// The first design of these members (its own file since the built class runs the design-B pieces under the same names: see the Compile Remove line).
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

public sealed partial class MercadoLibreVentasErp
{
    /// <summary>
    /// Records a Mercado Libre sale as an order (a non-accounting movement) tagged with the sale's
    /// mark in Observa. Calling it again for the same sale finds that mark and returns the first
    /// order instead of recording a second one.
    /// </summary>
    public async Task<MercadoLibreGrabado> EntrarAsync(string alias, MercadoLibreVentaDTO venta, MercadoLibreReglasDTO reglas, CancellationToken ct = default)
    {
        // Every query and save below uses this one context, which is disposed when the method
        // returns.
        await using var db = dbFactory.CreateDbContext(alias);

        // The sale is found only by the Marca text in Observa. A match returns its voucher and
        // number with SinMover set, and nothing else runs.
        var existente = await db.Movnocontables.AsNoTracking()
            .Where(m => m.Observa == MercadoLibreVentasErp.Marca(venta.Id))
            .Select(m => new { m.Compro, m.Nrodoc })
            .FirstOrDefaultAsync(ct);
        if (existente != null)
            return new MercadoLibreGrabado(existente.Compro.Trim(), existente.Nrodoc, SinMover: true);

        // A copy of the rules with stock control off. As a result, MueveStock below comes out
        // false on every line, whatever the caller's rules say.
        var reglasDe = reglas with { ControlaStock = false };
        var marca = MercadoLibreVentasErp.Marca(venta.Id);
        // Throws before anything is written when no order voucher is configured for these rules.
        var compro = await ComprobantePedidoAsync(db, reglasDe, ct)
            ?? throw new InvalidOperationException("No hay un comprobante de pedido configurado para las ventas de ML.");
        // Codes are collected and trimmed before recording, for the supplier step at the end.
        // Lines without a code are left out.
        var codigos = venta.Renglones.Where(r => r.Codart != null).Select(r => r.Codart!.Trim()).ToList();
        // One price list is resolved from the rule's list and the voucher's options. Every line of
        // the order gets that same list.
        var lispre = ListaDelPedido(reglasDe.ListaPrecio,
            await listasComprobante.GetOpcionesAsync(alias, compro, ct: ct));
        // Lines are numbered from 1 in the order of venta.Renglones, and the order is recorded as
        // user 1.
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

        // The order is marked as edited right after it is recorded, again with user 1.
        await nocon.MarcarComoEditadoAsync(grabado.Numint, 1, ct);

        // Reloads the new header through the tracking context to set Reprog on and Contro off. If
        // the row cannot be read back, this step is skipped without an error.
        var completar = await db.Movnocontables.FirstOrDefaultAsync(m => m.Numint == grabado.Numint, ct);
        if (completar != null) { completar.Reprog = true; completar.Contro = false; await db.SaveChangesAsync(ct); }

        // los códigos del pedido que todavía no tienen proveedor se dan de alta con el de las reglas
        if (codigos.Count > 0)
        {
            // Finds which order codes already have a supplier row. Except compares them ignoring
            // case and also removes duplicates. For example, codes ["AB1", "cd2", "cd2"] with
            // ["ab1"] already present add only one row, for "cd2", with the rules' stub supplier
            // and the sale date.
            var ya = await db.Artprov.Where(a => codigos.Contains(a.Artnum)).Select(a => a.Artnum).ToListAsync(ct);
            db.Artprov.AddRange(codigos.Except(ya, StringComparer.OrdinalIgnoreCase)
                .Select(c => new ArtprovModel { Artnum = c, Prov = reglasDe.ProveedorStub, Precar = venta.Fecha }));
            await db.SaveChangesAsync(ct);
        }

        // Returns the configured order voucher and the number given by the recording.
        return new MercadoLibreGrabado(compro, grabado.Nrodoc, SinMover: true);
    }

    /// Una forma de pago de contado: la primera cuyo nombre dice «contado», o la 1.

    internal static async Task<short> FormaContadoAsync(SabioDbContext.SabioDbContext db, CancellationToken ct)
    {
        // Loads every payment form into memory and takes the first, in query order, whose name
        // contains "contado" in any case. A null name counts as empty, and when nothing matches
        // the code is 1.
        var formas = await db.Formpa.AsNoTracking().Select(f => new { f.Codigo, f.Nombre }).ToListAsync(ct);
        return formas.FirstOrDefault(f => (f.Nombre ?? "").Contains("contado", StringComparison.OrdinalIgnoreCase))?.Codigo ?? 1;
    }

    /// <summary>
    /// Finds or creates the buyer's customer account and returns its internal number and its Condo.
    /// </summary>
    private async Task<(int Numint, string Condo)> CuentaAsync(SabioDbContext.SabioDbContext db, MercadoLibreVentaDTO venta, MercadoLibreReglasDTO reglas, CancellationToken ct)
    {
        var condiva = 0m;
        // The sale-condition description is preferred over the IVA condition text for the lookup
        // below.
        var texto = venta.CondicionVentaDescri ?? venta.CondicionIva;
        if (!string.IsNullOrWhiteSpace(texto))
            await sistema.TraerDatoGeneralAsync("Regiva", "Numero", "Condo", "IvaNombre", texto, connectionString: null, ct: ct);

        // One request serves two cases: it carries the changes when an existing account is
        // modified, and the data when a new account is created.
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

        // Only the first 100 customer accounts ("C") are searched. Matching tries the trimmed Cuit
        // equal to DocNro first, then the trimmed business name ignoring case.
        var todas = await cuentas.BuscarCuentas(new BuscarCuentaRequest { Tipcta = "C", NroRegistros = 100 }, ct);
        var existente = todas.Lista.FirstOrDefault(c => (c.Cuit ?? "").Trim() == venta.DocNro)
            ?? todas.Lista.FirstOrDefault(c => c.RazonSocial.Trim().Equals(venta.CodcliNombre.Trim(), StringComparison.OrdinalIgnoreCase));
        // A found account is updated with the sale's data. If that update fails, the code falls
        // through and creates a new account instead.
        if (existente != null)
        {
            var modificada = await cuentas.ModificarCuentaPorNumint(
                new ModificarCuentaPorNumintRequest { Numint = existente.Numint, Modi = alta }, 1, ct);
            if (modificada.Exitoso)
                return (existente.Numint, modificada.Objeto?.Condo ?? "");
        }

        // A failed or empty creation throws, and the message includes the service's reason.
        var creada = await cuentas.AltaCuentaRapida('C', alta, ct);
        if (!creada.Exitoso || creada.Objeto == null)
            throw new InvalidOperationException($"No pude localizar la cuenta de ML «{venta.CodcliNombre}»: {creada.Mensaje}");

        return (creada.Objeto.Numint, creada.Objeto.Condo);
    }

    /// Factura una venta de ML como venta normal del ERP: la factura sale de los renglones del pedido por el
    /// grabado de comprobantes contables, y el cobro por ML se emite con <b>EmitirPago</b>, que trae el CAE.
    /// <para>
    /// <b>Una falla después de la factura deja la factura</b>: si AFIP no da el CAE, queda asentada y hay que
    /// sacarle el CAE aparte.
    /// </para>

    public async Task<MercadoLibreGrabado> FacturarAsync(string alias, MercadoLibreVentaDTO venta, MercadoLibreReglasDTO reglas, CancellationToken ct = default)
    {
        // Declared outside the first context block because the payment step runs after that
        // context is disposed.
        string compro;
        string nrodoc;
        // First context: resolve the account, read the order, and record the invoice.
        await using (var db = dbFactory.CreateDbContext(alias))
        {
            var (cuenta, condo) = await CuentaAsync(db, venta, reglas, ct);
            var marca = MercadoLibreVentasErp.Marca(venta.Id);

            // Takes the latest order carrying the sale's mark, by highest Numint. Throws if
            // EntrarAsync has not recorded one.
            var cab = await db.Movnocontables.AsNoTracking()
                .Where(m => m.Observa == marca).OrderByDescending(m => m.Numint).FirstOrDefaultAsync(ct)
                ?? throw new InvalidOperationException($"No encontré el pedido de la venta {venta.Pedido} del cliente {alias}.");

            var detalle = await db.Detmovnoconart.AsNoTracking().Where(d => d.Numint == cab.Numint).OrderBy(d => d.Orden).ToListAsync(ct);
            var codigos = detalle.Select(d => d.Codart.Trim()).ToList();
            var discrimina = await DiscriminaAsync(db, cuenta, ct);
            // Stock flags by trimmed article code, with a null Muestk read as false. Codes missing
            // from this dictionary fall back to true in MueveStock below.
            var mueve = (await db.Articulos.AsNoTracking()
                .Where(a => codigos.Contains(a.Codigo))
                .ToListAsync(ct))
                .ToDictionary(a => a.Codigo.Trim(), a => a.Muestk.GetValueOrDefault());
            // The user comes from the "UserId" claim, and becomes 1 when there is no HTTP context,
            // no such claim, or a value that is not an integer.
            var userId = (int)(http.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value is { } u ? int.TryParse(u, out var n) ? n : 1 : 1);
            // When the helper finds no talonario for the letter, the AFIP letter of the invoice
            // voucher is used instead.
            var talonario = await ComprobanteLetraTalonarioHelper.TalonarioParaLetraAsync(db, reglas.ComprobantePedido, reglas.ComprobanteFactura, marca, emitible: false, discrimina: discrimina, ct: ct)
                ?? ComprobanteLetraTalonarioHelper.LetraAFIP(reglas.ComprobanteFactura);

            // Invoice lines are rebuilt from the order lines. A Lispre, Cencos or Ubicar of zero
            // or less becomes 1, and a Presen that is null or zero or less becomes 1.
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

            // The invoice is marked as recorded to production only when its Nrodoc parses as an
            // integer.
            if (int.TryParse(grabado.Nrodoc, out var numero))
                await contables.MarcarComprobanteComoGrabadoAProductivoAsync(grabado.Numint, numero, talonario, ct);

            compro = grabado.Compro.Trim();
            nrodoc = grabado.Nrodoc;
        }

        // The sale amount is formatted as text for SumaTexto in the result.
        var formateado = Pesos(venta.Importe);
        var documento = VSql.ElegirCampo(venta.DocNro, "0");
        // Picks the AFIP condition. DNI means final consumer; otherwise the IVA text is checked
        // for EXENTO before MONOTRIBUTO, and the default is registered. For example, DocTipo
        // "CUIT" with "Responsable Monotributo" gives AfipMonotributo.
        var afip = venta.DocTipo == "DNI" ? AfipConsumidorFinal
            : venta.CondicionIva.Contains("EXENTO", StringComparison.OrdinalIgnoreCase) ? AfipExento
            : venta.CondicionIva.Contains("MONOTRIBUTO", StringComparison.OrdinalIgnoreCase) ? AfipMonotributo
            : AfipInscripto;

        await using (var db = dbFactory.CreateDbContext(alias))
        {
            // When this ERP's IVA table has no row with that AFIP code, the counter sale condition
            // is required. Its row's code is used, or registered if that row has no code.
            if (!await db.Regiva.AsNoTracking().AnyAsync(r => r.CodigoAfip == afip, ct))
            {
                if (!reglas.CondicionVenta.HasValue)
                    throw new InvalidOperationException("Este ERP tiene cargadas las condiciones ante IVA de la numeración de AFIP y la de Mercado Libre no está entre ellas: definí la condición de venta de mostrador.");
                afip = (await db.Regiva.AsNoTracking().Where(r => r.Numero == reglas.CondicionVenta.Value).Select(r => r.CodigoAfip).FirstOrDefaultAsync(ct)) ?? AfipInscripto;
            }
        }

        // Issues the payment against the new invoice as one card value for the full sale amount,
        // on the ML card from the rules. The invoice is already saved by this point.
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

        // An API error leaves the invoice recorded and surfaces as an exception telling the user
        // to obtain the CAE separately.
        if (recibo.ErrorApi != null)
            throw new InvalidOperationException(
                $"Facturé la letra de la venta {venta.Pedido}, pero AFIP no dio el CAE: {recibo.ErrorApi}. Queda asentada; hay que volver a sacarle el CAE desde Notas de débito en lugar de reemitir la venta.");

        // The CAE is null when the call returned no issued CAE.
        var cae = recibo.CaeEmitido?.Cae;

        // A third context reads the invoice's accounting entry with the highest Asient. FirstAsync
        // throws if there is none.
        await using var conf = dbFactory.CreateDbContext(alias);
        var movcon = await conf.Movcontables.Where(m => m.Compro == compro && m.Nrodoc == nrodoc).OrderByDescending(m => m.Asient).FirstAsync(ct);

        // Suma is the entry's net amount, while SumaTexto is the formatted sale amount.
        return new MercadoLibreGrabado(compro, nrodoc, Suma: movcon.Impneto, SumaTexto: formateado, Cae: cae);
    }

    /// <summary>
    /// Cobra uno de los comprobantes de la venta con los medios que trae, por el cobro de comprobantes del ERP.
    /// </summary>
    public async Task<MercadoLibreGrabado> CobrarAsync(string alias, MercadoLibreVentaDTO venta, MercadoLibreReglasDTO reglas, CancellationToken ct = default)
    {
        // Delegates the whole payment to the shared helper. Only payment means with a positive
        // amount are used, each passed as a code and amount pair.
        await using var db = dbFactory.CreateDbContext(alias);
        return await ComprobantesCobrablesHelper.CobrarComprobanteAsync(
            db, cobros, dbFactory, alias, venta, reglas, http, ct,
            medio: b => b.Importe > 0,
            valores: b => (b.Codigo, b.Importe));
    }

    /// quedan con cantidad. Con un importe dado, la nota no mueve stock.

    public async Task<MercadoLibreGrabado> NotaCreditoAsync(string alias, MercadoLibreVentaDTO venta, MercadoLibreReglasDTO reglas, CancellationToken ct = default, IReadOnlyDictionary<string, decimal>? cantidades = null, bool mueveStock = true, string? clave = null, string? porque = null, decimal? importe = null)
    {
        // Issues a credit note against the sale's invoice, copying the invoice's lines, date,
        // account, payment form and seller.
        await using var db = dbFactory.CreateDbContext(alias);

        // The customer's account file supplies the Condo recorded on the note.
        var csf = await cuentas.GetFichaCuentaAsync(venta.CodcliNumint, esclien: true, userId: 1, ct: ct);
        // An explicit clave overrides the sale's invoice key. An unknown invoice throws.
        var fac = await cobros.GetFacturaACobrarAsync(clave ?? venta.ClaveFactura!, ct)
            ?? throw new InvalidOperationException($"No encontré la factura {venta.Factura} del cliente {alias}.");

        // la letra y la serie, de la propia factura
        var comproOrigen = reglas.ComprobanteFactura.Trim();
        // The series class of the configured invoice voucher, or "C" when the voucher is not
        // found.
        var serieOrigen = await db.Comprobantes.AsNoTracking().Where(c => c.Codigo == comproOrigen).Select(c => c.Tcbte).FirstOrDefaultAsync(ct) ?? "C";
        // The note voucher is the first non-null one configured for that series class and the
        // invoice's letter. Throws when there is none.
        var compro = (await db.Cbteserie.AsNoTracking()
            .Where(s => s.Clasif == serieOrigen && s.Letra == fac.Letra)
            .Select(s => s.Compro).ToListAsync(ct)).FirstOrDefault(c => c != null)?.Trim()
            ?? throw new InvalidOperationException($"No tengo una nota «{serieOrigen} {fac.Letra}» configurada para los de la factura {venta.Factura}.");
        // The invoice's own talonario is preferred among those with Hasta above 0. Failing that,
        // the lowest-numbered one with Hasta above 0 whose Anulado is not one character long is
        // used. Failing both, this throws.
        var talonario = (await db.Talonarios.AsNoTracking()
            .Where(t => t.Compro == compro && t.Hasta > 0)
            .OrderBy(t => t.Numero).ToListAsync(ct))
            .FirstOrDefault(t => t.Numero == fac.Talonario) // el de la factura, si la nota lo tiene
            ?? await db.Talonarios.AsNoTracking()
                .Where(t => t.Compro == compro && t.Hasta > 0 && t.Anulado.Length != 1)
                .OrderBy(t => t.Numero).FirstOrDefaultAsync(ct)
            ?? throw new InvalidOperationException($"¡No hay numeración asignada para el comprobante «{compro}»!");

        // The note's date falls back from the invoice's Desdoc, to its voucher date, to the sale
        // date.
        var desdocFac = fac.Desdoc ?? fac.Fechacbt ?? venta.Fecha;
        // The invoice's accounting entry supplies the account, and the DiscriminaAsync lookup uses
        // it.
        var movcon = await db.Movcontables.AsNoTracking().Where(m => m.Asient == fac.Asient).OrderByDescending(m => m.Asient).FirstOrDefaultAsync(ct);
        if (movcon == null)
            throw new InvalidOperationException($"No encontré el asiento de la factura {venta.Factura} del cliente {alias}.");

        var marca = MercadoLibreVentasErp.Marca(venta.Id);
        var discrimina = await DiscriminaAsync(db, movcon.Cuenta, ct);
        var userId = (int)(http.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value is { } u ? int.TryParse(u, out var n) ? n : 1 : 1);

        // Only the invoice's sale lines (Codven "V") of that entry and voucher are copied, in
        // their original order.
        var detalle = await db.Detmovcontables.AsNoTracking().Where(d => d.Asient == fac.Asient && d.Compro == fac.Compro && d.Codven == "V").OrderBy(d => d.Orden).ToListAsync(ct);
        // With discrimination off, a Preuni of 100 and an Iva of 21 gives 121.0000. MueveStock is
        // false whenever an amount is given, when mueveStock is false, or when the line's Afestk
        // is 0.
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
        // With explicit quantities, each line takes the quantity for its code. A code that is not
        // in the dictionary becomes 0.
        if (cantidades != null)
            foreach (var l in renglones)
                l.Cantid = cantidades.GetValueOrDefault(l.Codart, 0m);
        renglones = renglones.Where(l => l.Cantid > 0).Select((l, i) => { l.Orden = (short)(i + 1); return l; }).ToList();

        // Clave links the note to the invoice. ImporteAsociado is the given amount, or the sale
        // amount when none is given.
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

        // The number passed is the talonario's Proxfac as read before recording, minus one.
        await contables.MarcarComprobanteComoGrabadoAProductivoAsync(grabado.Numint, talonario.Proxfac - 1, talonario.Numero, ct);

        // Returns the note's voucher and the number given by the recording.
        return new MercadoLibreGrabado(compro, grabado.Nrodoc);
    }

}
