using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.Domain;
using SabioAPI.Services.MercadoLibre;
using SabioAPI.Services.Tiendanube;
using QuataTia.Calculators;
using QuataTia.DTOs.Comprobantes.Buscador;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.Configuration;
using SabioDbContext;

namespace SabioAPI.Services.CRM;

/// <summary>
/// El cotizador y el carga-presupuesto-a-un-toque, hablados con palabras de venta. No hay tabla nueva: el
/// presupuesto queda atado al ticket por la marca que lleva el comprobante, y el estado del ticket lo llevan
/// las mismas tablas de siempre. Los precios salen por la MISMA cuenta que la venta, el PDF por el MISMO
/// generador de siempre, y la aduana que manda es <see cref="CrmVentasReglas"/>.
/// </summary>
public class CrmVentasService : ServiceErrorBase, ICrmVentasService
{
    #region [ CAMPOS ]
    private readonly ISabioDbContextFactory _dbFactory;
    private readonly IComprobantesNoContablesService _nocon;
    private readonly IReportesConDbContextService _reportes;
    private readonly ICRMTicketsService _tickets;
    private readonly ICrmEmbudoService _embudo;
    private readonly ISistemaConfigService _sistema;
    private readonly IBuscadorArticulosComprobanteService _buscador;

    /// <summary>El tope de renglones de una cotización.</summary>
    private const int MaxRenglones = 50;

    /// <summary>
    /// Los perfiles que el motor de facturación cobra (el mismo corte que el constructor de presupuestos):
    /// 1 venta, 4 ambos. Una línea con otro perfil no se puede cotizar ni grabar.
    /// </summary>
    private const short PerfilVentas = 1;
    private const short PerfilAmbos = 4;
    #endregion
    #region [ CONSTRUCTOR ]
    public CrmVentasService(ISabioDbContextFactory dbFactory, IComprobantesNoContablesService nocon, IReportesConDbContextService reportes, ICRMTicketsService tickets,
                            ICrmEmbudoService embudo, ISistemaConfigService sistema, IBuscadorArticulosComprobanteService buscador)
    {
        _dbFactory = dbFactory;
        _nocon = nocon;
        _reportes = reportes;
        _tickets = tickets;
        _embudo = embudo;
        _sistema = sistema;
        _buscador = buscador;
    }
    #endregion
    #region [ COTIZAR ]
    /// <summary>
    /// El precio de un presupuesto: cada renglón por la cuenta del comprobante de cotización, con la lista y
    /// el depósito de las reglas y la cuenta del cliente. Los que no se pueden cotizar acá, vuelven con el
    /// motivo, aparte.
    /// </summary>
    public async Task<List<CrmCotizarPrecioDTO>> PreciosAsync(string alias, CrmCotizarPreciosPedidoDTO pedido, CancellationToken ct = default)
    {
        // The customer is required before any rule or database is read.
        if (pedido.Cuenta <= 0) 
            throw new InvalidOperationException("Elegí el cliente.");
        (CrmVentasReglasDTO reglas, string compro) = await CotizadorAsync(alias, ct);
        List<CrmCotizarRenglonDTO> renglones = Normalizar(pedido.Renglones);
        HashSet<string> permitidos = await PermitidosAsync(alias, reglas, renglones, ct);
        bool discrimina;
        // VAT discrimination depends only on the customer, so it is decided once for all lines.
        await using (SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias))
        {
            discrimina = await MercadoLibreVentasErp.DiscriminaAsync(db, pedido.Cuenta, ct);
        }
        List<CrmCotizarPrecioDTO> resultado = new();
        foreach (CrmCotizarRenglonDTO pedidoRenglon in renglones)
        {
            if (!permitidos.Contains(pedidoRenglon.Codart))
            {
                // A line that is not allowed keeps its place in the result and carries the reason
                // instead of a price.
                resultado.Add(new CrmCotizarPrecioDTO { Codart = pedidoRenglon.Codart, Cantidad = pedidoRenglon.Cantidad, Error = NoSeCotiza(reglas) });
                continue;
            }
            resultado.Add(await PrecioAsync(alias, compro, reglas, pedido.Cuenta, pedidoRenglon, discrimina, ct));
        }
        return resultado;
    }
    #endregion
    #region [ BUSCAR ARTÍCULOS ]
    /// <summary>
    /// El buscador del constructor de presupuestos, encuadrado en el cotizador: solo artículos de venta,
    /// y si la aduana lo pide, los que tienen la etiqueta — o están en la tienda. Si no, el buscador es el mismo.
    /// </summary>
    public async Task<BuscadorArticulosComprobanteResponseDTO> ArticulosAsync(string alias, BuscadorArticulosComprobanteRequestDTO pedido, CancellationToken ct = default)
    {
        (CrmVentasReglasDTO reglas, _) = await CotizadorAsync(alias, ct);
        // The search is forced to sales articles and to the store filter from the rules, whatever
        // the caller sent.
        pedido.EsCompras = false;
        pedido.SoloWeb = reglas.SoloTienda;
        if (!string.IsNullOrWhiteSpace(reglas.Etiqueta))
        {
            await using SabioDbContext.SabioDbContext contexto = _dbFactory.CreateDbContext(alias);
            // With a label in the rules, the search is limited to the attribute values that carry
            // it.
            pedido.ValoresDeAtributo = await TiendanubeErp.ValoresConEtiquetaAsync(contexto, reglas.Etiqueta, ct);
        }
        return await _buscador.BuscarAsync(pedido);
    }
    #endregion
    #region [ PRESUPUESTAR ]
    /// <summary>
    /// Cotiza y graba el presupuesto en un toque: los precios los calcula el ERP renglón por renglón, el
    /// comprobante se graba atado al ticket, y el ticket se lleva a "Cotizado". Solo un agente del CRM puede
    /// cotizar; si se pide, el PDF se le manda al cliente por la charla del ticket.
    /// </summary>
    public async Task<CrmPresupuestoResultadoDTO> PresupuestarAsync(string alias, int ticket, CrmPresupuestoPedidoDTO pedido, CancellationToken ct = default)
    {
        List<CrmCotizarRenglonDTO> renglones = Normalizar(pedido.Renglones);
        // Empty or invalid input is rejected before the ticket is loaded.
        if (renglones.Count == 0) 
            throw new InvalidOperationException("Sumá al menos un artículo al presupuesto.");

        CrmVentaTicketDTO venta = await _embudo.VentaAsync(alias, ticket, ct);
        // Only a sale that is still open can be quoted. A paid or closed sale is refused.
        if (!venta.EsVenta) throw new InvalidOperationException("El ticket no es una venta: pasalo a venta para cotizarle.");
        if (venta.Cobrada || venta.Cerrada) throw new InvalidOperationException("La venta ya está cobrada o cerrada.");

        // The agent is checked before any ERP work, and its number is needed later to send the PDF
        // through the chat.
        AgenteValidacionDTO agente = await _tickets.ValidarAgenteActualAsync()
                                     ?? throw new UnauthorizedAccessException("Para cotizar tenés que ser agente del CRM.");

        (CrmVentasReglasDTO reglas, string compro) = await CotizadorAsync(alias, ct);
        HashSet<string> permitidos = await PermitidosAsync(alias, reglas, renglones, ct);
        // Here a single vetoed line rejects the whole quote, before the ERP computes anything.
        // PreciosAsync instead returns that line with a reason and prices the rest.
        if (renglones.FirstOrDefault(r => !permitidos.Contains(r.Codart)) is { } vetado)
            throw new InvalidOperationException($"{vetado.Codart}: {NoSeCotiza(reglas)}");

        await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
        ComprobanteNoContableConfigDTO config = await _sistema.GetConfigComprobanteNoContableAsync(alias, compro);
        Dictionary<string, string> parametros = await CrmVentasReglas.ParametrosAsync(db, compro, ct);
        int cuenta = venta.Cuenta;

        // Los cálculos van ANTES del grabado, uno por renglón — la letra chica del ERP se manda línea a línea.
        List<(CrmCotizarRenglonDTO Renglon, LineaArticuloDTO Articulo)> precios = new();
        foreach (CrmCotizarRenglonDTO renglon in renglones)
        {
            // Every line is priced before anything is recorded. A failure on any line throws with
            // that article's code, and nothing is written to the ERP.
            CalcularArticuloResponse calculo = await _nocon.CalcularArticuloEnComprobanteAsync(Calculo(compro, reglas, cuenta, renglon), alias);
            if (!calculo.Success || calculo.Articulo is null)
                throw new InvalidOperationException($"{renglon.Codart}: {calculo.Error ?? "no se pudo calcular el precio."}");
            precios.Add((renglon, calculo.Articulo));
        }

        // El IVA del grabado sale de la misma decisión del cálculo, para que el total coincida línea
        // por línea con lo que el ERP va a escribir.
        bool discrimina = await MercadoLibreVentasErp.DiscriminaAsync(db, cuenta, ct);
        // The header totals come from the same computed lines and the same VAT decision that the
        // recorded lines use. Header and lines therefore add up to the same total.
        NoConTotalesCalculo totales = NoConCalculoMotor.CalcTot(precios.Select(p => new LineaCarritoConArticuloDTO { Articulo = p.Articulo, Cantidad = p.Renglon.Cantidad }).ToList(), new NoConCalculoOptions { DiscriminaIVA = discrimina });
        // The rules' price list wins. Otherwise the first line whose used price list is positive
        // is taken. If no line reports one, the header list is 0.
        short lista = reglas.Lista ?? precios.Select(p => p.Articulo.ListaPreciosUsada).FirstOrDefault(l => l > 0);
        DateTime hoy = DateTime.Today;
        int dias = reglas.DiasValidez ?? config.DiasVence;
        DateTime? vence = dias > 0 ? hoy.AddDays(dias) : null;
        string? prefijo = parametros.GetValueOrDefault("PreFixObserv")?.Trim();

        GrabarNoConResponse grabado = await _nocon.GrabarContraComprobanteSilenciosoAsync(new GrabarNoConRequest
        {
            CodigoComprobante = compro,
            IdempotencyKey = $"crm-venta-{alias}-{ticket}-{Guid.NewGuid():N}",
            Cabecera = new GrabarNoConCabeceraDTO
            {
                Ctacte = cuenta,
                Fecha = hoy,
                Fecven = reglas.DiasValidez is null ? null : vence ?? hoy,
                Lispre = lista,
                Deposi = reglas.Deposito ?? 0,
                Forpag = reglas.FormaPago ?? 0,
                Atenci = CrmFacturacion.Marca(ticket),
                Talonario = short.TryParse(parametros.GetValueOrDefault("NroTalonario"), out short talonario) ? talonario : (short)0,
                Observ = $"{(string.IsNullOrEmpty(prefijo) ? "" : prefijo + " ")}Presupuesto del ticket {ticket} del CRM.",
                Neto1 = totales.Neto1,
                Neto2 = totales.Neto2,
                Nograb = totales.Nograb,
                Iva1 = totales.Iva1,
                Iva2 = totales.Iva2,
                Alicu1 = totales.Alicu1,
                Alicu2 = totales.Alicu2,
                Descue = totales.Descue,
                Impint = totales.Impint,
                Total = totales.Total,
            },
            Lineas = precios.Select((p, i) => new GrabarNoConLineaDTO
            {
                Orden = (short)(i + 1),
                Codart = p.Articulo.CodigoArticulo.Trim(),
                Descri = p.Articulo.Descripcion.Trim(),
                Cantid = p.Renglon.Cantidad,
                Preuni = p.Articulo.PrecioUnitario,
                Iva = p.Articulo.PorcentajeIVA,
                Lispre = p.Articulo.ListaPreciosUsada > 0 ? p.Articulo.ListaPreciosUsada : (short)1,
                Cosrep = p.Articulo.CostoReposicion,
            }).ToList(),
        });
        // The reason is taken from the first source that gives one: the general error, then the
        // first validation error, then the first field error, then the confirmation message.
        if (!grabado.Success || grabado.Numint <= 0)
            throw new InvalidOperationException("El ERP no grabó el presupuesto: " + (grabado.Error ?? grabado.ErroresValidacion.FirstOrDefault() ?? grabado.ErroresCampos.FirstOrDefault()?.Mensaje ?? grabado.Confirmacion?.Mensaje ?? "no dijo por qué."));

        // The visible number is read back after recording, because the response only carries the
        // internal number. numero may be null, and it is passed to Numero as is.
        string? numero = await db.Movnocontables.AsNoTracking().Where(m => m.Numint == grabado.Numint).Select(m => m.Nrocom).FirstOrDefaultAsync(ct);
        string comprobante = MercadoLibreVentasErp.Numero(compro, numero);
        CrmPresupuestoResultadoDTO resultado = new() { Numint = grabado.Numint, Comprobante = comprobante, Total = totales.Total };

        // This runs only after the ERP confirmed the document. If advancing or noting fails from
        // here on, the quote stays recorded and no stage change is rolled back.
        await AvanzarAsync(alias, ticket, totales.Total, CrmVenta.Paso.Cotizado, ct);
        await AnotarAsync(alias, ticket, $"Cotizó {CrmVenta.Plata(totales.Total)} ({comprobante}).");

        // The PDF is rendered only when sending was asked for. An empty result means the document
        // type has no print layout.
        byte[] pdf = pedido.Mandar ? await _reportes.ImprimirComprobante(alias, grabado.Numint, false, 0) : Array.Empty<byte>();
        if (!pedido.Mandar)
        {
            resultado.Aviso = "Quedó grabado sin mandar.";
        }
        else if (pdf.Length == 0)
        {
            resultado.Aviso = $"El comprobante {compro} no tiene diseño de impresión: no hay PDF para mandar.";
        }
        else
        {
            string texto = !string.IsNullOrWhiteSpace(pedido.Mensaje)
                         ? pedido.Mensaje.Trim()
                         : $"Te paso el presupuesto: {CrmVenta.Plata(totales.Total)} con IVA." + (vence is { } v ? $" Vale hasta el {v:dd/MM}." : "");
            // The file name drops the leading document code, so only the number remains, e.g.
            // "Presupuesto 0001-00000042.pdf".
            string nombre = $"Presupuesto {comprobante.Replace(compro + " ", string.Empty)}.pdf";
            CrmEnvioMensajeResultado envio = await _tickets.EnviarMensajeAgenteConMediaAsync(ticket, texto, agente.AgenteNumero, pdf, nombre, "documento", false);
            resultado.Enviado = envio.Entregado;
            resultado.Aviso = envio.Entregado ? null : envio.Motivo ?? "No le llegó por la charla.";
        }

        // The sale is read again so the result reflects the stage and amount written above.
        resultado.Venta = await _embudo.VentaAsync(alias, ticket, ct);
        return resultado;
    }
    #endregion
    #region [ HABLADO DE NEGOCIO ]
    public async Task AvanzarAsync(string alias, int ticket, decimal? importe, CrmVenta.Paso paso, CancellationToken ct = default)
    {
        (_, List<CrmEmbudoEtapaDTO> etapas) = await _embudo.EtapasAsync(alias, ct);
        int estado;
        await using (SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias))
        {
            Crm_RelacionesModel relacion = await db.Crm_Relaciones.FirstOrDefaultAsync(r => r.Numero == ticket, ct)
                                        ?? throw new KeyNotFoundException($"No existe el ticket {ticket}.");
            if (importe is { } plata)
            {
                // The amount is stored rounded to 2 decimals, and it is saved before the stage
                // change that follows.
                relacion.Importe = Math.Round(plata, 2);
                await db.SaveChangesAsync(ct);
            }
            estado = relacion.Estado;
        }
        // The ticket's state changes only when the funnel has a stage for this step and the ticket
        // is not already in it. That avoids a redundant state change.
        if (CrmVenta.Etapa(etapas, paso) is { } etapa && etapa != estado)
            await _tickets.CambiarEstadoTicketAsync(ticket, etapa, null);
    }

    public async Task AnotarAsync(string alias, int ticket, string texto)
    {
        try
        {
            // Only InvalidOperationException and DbUpdateException are logged and swallowed. Any
            // other exception still reaches the caller.
            await _tickets.EnviarMensajeAutomaticoAsync(alias, ticket, texto, true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or DbUpdateException)
        {
            // La nota la dejó ESTE sistema, no la charla del cliente: si no quedó, la cotización no se cae.
            MyLogger.logger.Warning(ex, "[CRM-Ventas] No se pudo dejar la nota en el ticket {Ticket}", ticket);
        }
    }
    #endregion
    #region [ AUXILIARES ]
    private async Task<(CrmVentasReglasDTO Reglas, string Comprobante)> CotizadorAsync(string alias, CancellationToken ct)
    {
        CrmVentasReglasDTO reglas;
        await using (SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias))
        {
            reglas = await CrmVentasReglas.LeerAsync(db, ct);
        }
        // A missing quote document is a configuration error and raises InvalidOperationException.
        // A document that is present but not allowed raises UnauthorizedAccessException, so
        // callers can tell the two apart.
        if (await CrmVentasReglas.NoCotizaAsync(_sistema, alias, reglas) is { } mal)
        {
            // Sin comprobante es un problema de CONFIGURACIÓN; con uno vetado, de PODER.
            if (string.IsNullOrWhiteSpace(reglas.ComprobanteCotizacion)) 
                throw new InvalidOperationException(mal);
            throw new UnauthorizedAccessException(mal);
        }
        return (reglas, reglas.ComprobanteCotizacion!.Trim());
    }

    /// <summary>
    /// Los códigos de los renglones que el cotizador puede cotizar: artículos de venta (perfil 1 o 4), y, si la
    /// aduana lo pide, con la etiqueta — o en la tienda. Los que no, vuelven al modal con el motivo.
    /// </summary>
    private async Task<HashSet<string>> PermitidosAsync(string alias, CrmVentasReglasDTO reglas, List<CrmCotizarRenglonDTO> renglones, CancellationToken ct)
    {
        List<string> codigos = renglones.Select(r => r.Codart).ToList();
        await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
        IQueryable<ArticulosModel> consulta = db.Articulos.AsNoTracking()
                                               .Where(a => codigos.Contains(a.Codigo) && (a.Perfil == PerfilVentas || a.Perfil == PerfilAmbos));
        if (reglas.SoloTienda) 
            consulta = consulta.Where(a => a.Vtaweb == true);
        // The set is trimmed and case-insensitive, so a normalized code like "a1" still matches an
        // article stored as "A1". Callers look codes up in this set, never in the raw query
        // result.
        HashSet<string> permitidos = (await consulta.Select(a => a.Codigo).ToListAsync(ct)).Select(c => c.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(reglas.Etiqueta))
            permitidos.IntersectWith(await TiendanubeErp.CodigosConEtiquetaAsync(db, reglas.Etiqueta!, ct));
        return permitidos;
    }

    private static string NoSeCotiza(CrmVentasReglasDTO reglas)
        => string.IsNullOrWhiteSpace(reglas.Etiqueta)
           ? reglas.SoloTienda ? "no se cotiza por el CRM (no está en la tienda)." : "no se cotiza por el CRM (no es un artículo de venta)."
           : $"no se cotiza por el CRM (le falta la etiqueta «{reglas.Etiqueta}»{(reglas.SoloTienda ? " o no está en la tienda" : "")}).";

    private static CalcularArticuloRequest Calculo(string compro, CrmVentasReglasDTO reglas, int cuenta, CrmCotizarRenglonDTO renglon)
        => new() { CodigoComprobante = compro, NroCliente = cuenta, CodigoArticulo = renglon.Codart, Cantidad = renglon.Cantidad, NroLista = reglas.Lista, NroDeposito = reglas.Deposito };

    private async Task<CrmCotizarPrecioDTO> PrecioAsync(string alias, string compro, CrmVentasReglasDTO reglas, int cuenta,
        CrmCotizarRenglonDTO renglon, bool discrimina, CancellationToken ct)
    {
        CalcularArticuloResponse calculo = await _nocon.CalcularArticuloEnComprobanteAsync(Calculo(compro, reglas, cuenta, renglon), alias);
        if (!calculo.Success || calculo.Articulo is null) 
            return new CrmCotizarPrecioDTO { Codart = renglon.Codart, Cantidad = renglon.Cantidad, Error = calculo.Error ?? "No se pudo calcular el precio." };

        LineaArticuloDTO articulo = calculo.Articulo;
        NoConTotalesCalculo totales = NoConCalculoMotor.CalcTot(new[] { new LineaCarritoConArticuloDTO { Articulo = articulo, Cantidad = renglon.Cantidad } },
                                                                new NoConCalculoOptions { DiscriminaIVA = discrimina });
        return new CrmCotizarPrecioDTO
        {
            Codart = articulo.CodigoArticulo.Trim(),
            Descripcion = articulo.Descripcion.Trim(),
            Cantidad = renglon.Cantidad,
            PrecioUnitario = articulo.PrecioUnitario,
            // El unitario final, sacado del total del renglón.
            PrecioFinal = renglon.Cantidad > 0 ? totales.Total / renglon.Cantidad : articulo.PrecioFinal,
            Iva = articulo.PorcentajeIVA,
            StockDisponible = articulo.StockDisponible,
            SinStock = !articulo.MueveStock,
        };
    }

    /// <summary>
    /// Los renglones del pedido, puestos en su forma: código recortado, solo cantidades positivas, códigos
    /// repetidos sumados, y los vacíos afuera. Un cotizador no se lleva devoluciones ni líneas vacías.
    /// </summary>
    private static List<CrmCotizarRenglonDTO> Normalizar(IEnumerable<CrmCotizarRenglonDTO>? renglones)
        => (renglones ?? Array.Empty<CrmCotizarRenglonDTO>()).Where(r => !string.IsNullOrWhiteSpace(r.Codart) && r.Cantidad > 0)
                                                     .GroupBy(r => r.Codart.Trim(), StringComparer.OrdinalIgnoreCase)
                                                     .Select(g => new CrmCotizarRenglonDTO { Codart = g.Key, Cantidad = g.Sum(r => r.Cantidad) })
                                                     .Take(MaxRenglones).ToList();
    #endregion
}
