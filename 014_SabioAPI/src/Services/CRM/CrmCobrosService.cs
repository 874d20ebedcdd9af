/*
 * Collects payment for CRM sales and for current-account balances, through Mercado Pago checkout
 * links or through bank transfers that a person reviews. A link carries an external reference:
 * CRMT for a sale, CRMS for a balance. The reference encodes the ticket or account and the user
 * who built the link. When an order is reported, AcreditarAsync reads it back, parses that
 * reference and takes the sale path or the balance path. Both paths share two per-company stores:
 * _registro lists each charge and its state, and _atendidos marks handled payments so repeated
 * notices act once. A payment is unmarked when its processing throws, so a retry can run again.
 */
using System.Globalization;
using System.Security.Claims;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.Domain;
using SabioAPI.Services.MercadoLibre;
using SabioDbContext;
using QuataTia;
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Every public method takes the company alias first. Each company has its own database context
/// from the factory, and its own Mercado Pago connection and charging rules, read through
/// _conexiones.
/// </summary>
public sealed class CrmCobrosService : ServiceErrorBase, ICrmCobrosService
{
    private ISabioDbContextFactory _dbFactory;
    /// <summary>
    /// _conexiones holds each company's token, notice key and charging rules. The rules are read
    /// again on every call that needs them, so a change saved in Ajustes applies to the next
    /// operation.
    /// </summary>
    private MercadoPagoConexiones _conexiones;
    private MercadoPagoApi _mercadoPago;
    private MercadoPagoApp _mercadoPagoApp;
    /// <summary>
    /// Per company, remembers which payment ids were already handled. Marcar refuses a repeat,
    /// Olvidar undoes a mark, and DeLaVenta finds the marked payment of a ticket when invoicing.
    /// </summary>
    private MercadoPagoPagosAtendidos _atendidos;
    /// <summary>
    /// The per-company list of charges that ListarAsync shows. An entry is added when a link is
    /// built, and it is updated through Pagado, DelPago, DeLaVenta and DelId as payments, invoices
    /// and receipts come in.
    /// </summary>
    private CrmCobrosRegistro _registro;
    /// <summary>
    /// Runs a callback as a given user id and hands it a service provider. Services taken from that
    /// provider act as that user rather than as the current request.
    /// </summary>
    private MercadoLibreOperador _operador;
    private ICrmVentasService _ventas;
    private ICrmEmbudoService _embudo;
    private ICRMTicketsService _tickets;
    private CrmFacturacion _facturacion;
    private IReportesConDbContextService _reportes;
    private ICobrosPagosService _cobrosPagos;
    private ICrmMediaUrlSigner _firmador;
    private ISistemaConfigService _sistemaConfig;
    /// <summary>
    /// Gives the UserId and User claims of the current request. With no HttpContext, UsuarioId
    /// returns null and Usuario returns a generic name.
    /// </summary>
    private IHttpContextAccessor _http;
    private IConfiguration _configuration;

    public CrmCobrosService(ISabioDbContextFactory dbFactory, MercadoPagoConexiones
        conexiones, MercadoPagoApi mercadoPago, MercadoPagoApp mercadoPagoApp,
        MercadoPagoPagosAtendidos atendidos, CrmCobrosRegistro registro,
        MercadoLibreOperador operador, ICrmVentasService ventas,
        ICrmEmbudoService embudo, ICRMTicketsService tickets,
        CrmFacturacion facturacion, IReportesConDbContextService reportes,
        ICobrosPagosService cobrosPagos, ICrmMediaUrlSigner firmador,
        ISistemaConfigService sistemaConfig, IHttpContextAccessor http,
        IConfiguration configuration)
    {
        _dbFactory = dbFactory;
        _conexiones = conexiones;
        _mercadoPago = mercadoPago;
        _mercadoPagoApp = mercadoPagoApp;
        _atendidos = atendidos;
        _registro = registro;
        _operador = operador;
        _ventas = ventas;
        _embudo = embudo;
        _tickets = tickets;
        _facturacion = facturacion;
        _reportes = reportes;
        _cobrosPagos = cobrosPagos;
        _firmador = firmador;
        _sistemaConfig = sistemaConfig;
        _http = http;
        _configuration = configuration;
    }

    /// <summary>
    /// Upper bound, in hours, of a link's life: 720 hours is thirty days. The hours are clamped to
    /// 1..720 both when the rules are saved and when a link is built.
    /// </summary>
    private const int MaxHorasLink = 720;

    /// <summary>
    /// Clamps whatever is stored: a rule saved as 0 gives a 1-hour link, and one saved as 1000
    /// gives 720 hours.
    /// </summary>
    private async Task<int> HorasDelLinkAsync(string alias, CancellationToken ct)
    {
        CrmCobrosReglasDTO reglas = await _conexiones.LeerReglasAsync(alias, ct);
        return Math.Clamp(reglas.HorasLink, 1, MaxHorasLink);
    }

    /// <summary>
    /// Shared refusal text of LinkDePagoAsync and LinkDeSaldoAsync when the company is not enabled
    /// for Mercado Pago.
    /// </summary>
    private const string SinMercadoPago =
        "El CRM no cobra con Mercado Pago: lo habilita Sabio en los parámetros del CRM.";

    /// <summary>
    /// Title of every balance entry in the register, whether it is created with the link or when a
    /// payment arrives with no entry.
    /// </summary>
    private const string TituloSaldo = "Saldo de cuenta corriente";

    /// <summary>Si esta empresa cobra con Mercado Pago: lo habilita Sabio.</summary>
    private async Task<bool> CobraConMercadoPagoAsync(string alias, CancellationToken ct)
    {
        // The flag is read from the company's own database on each call, and the context is
        // disposed when the method returns.
        await using SabioDbContext.SabioDbContext dbContext = _dbFactory.CreateDbContext(alias);
        return await CrmParametros.CobraConMercadoPagoAsync(dbContext, ct);
    }

    /// <summary>
    /// Builds the connection status screen; ConectarAsync and DesconectarAsync return it too, so
    /// callers see the fresh state. Being enabled (a CRM parameter) and being connected (a saved
    /// connection) are separate checks, so a company can be connected but not enabled.
    /// </summary>
    public async Task<CrmMercadoPagoEstadoDTO> EstadoAsync(string alias, CancellationToken ct = default)
    {
        MercadoPagoConexion? conexion = await _conexiones.LeerAsync(alias, ct);
        // With no saved connection, the app route counts as off.
        bool porLaApp = conexion?.PorLaApp ?? false;
        // Through the central app, the notice URL is the central one with no alias in it.
        // Otherwise it is this API's public URL plus the lowercased alias, or null when no public
        // URL is configured. The rules are read only to tell whether an invoice voucher is set.
        return new CrmMercadoPagoEstadoDTO
        {
            Habilitado = await CobraConMercadoPagoAsync(alias, ct),
            Conectado = conexion != null,
            Usuario = conexion?.Usuario,
            ConectadaEl = conexion?.ConectadaEl,

            // Por la app, manda la clave de la app y el aviso se recibe en la central.
            ConAvisos = porLaApp ? _mercadoPagoApp.ClaveAvisos != null : !string.IsNullOrWhiteSpace(conexion?.ClaveAvisos),
            UrlAvisos = porLaApp ? _mercadoPagoApp.UrlCentral + "/webhooks/mercadopago" : UrlAvisos(alias),
            ConApp = _mercadoPagoApp.Configurada,
            PorLaApp = porLaApp,
            Vence = conexion?.Vence,
            PuedeEditar = await _sistemaConfig.EsUsuarioSupervisorAsync(alias),
            Factura = !string.IsNullOrWhiteSpace((await _conexiones.LeerReglasAsync(alias, ct)).ComprobanteFactura),
        };
    }

    /// <summary>
    /// Supervisor only. Fields left blank keep the saved connection's values, so reconnecting just
    /// to change the notice key needs no new token.
    /// </summary>
    public async Task<CrmMercadoPagoEstadoDTO> ConectarAsync(string alias, CrmMercadoPagoConectarDTO pedido,
        CancellationToken ct = default)
    {
        await ExigirSupervisorAsync(alias);
        MercadoPagoConexion? anterior = await _conexiones.LeerAsync(alias, ct);

        // A token that is blank after trimming falls back to the saved one. With neither, the call
        // fails before Mercado Pago is contacted.
        string token = pedido.AccessToken?.Trim() is { Length: > 0 } pegado
            ? pegado
            : anterior?.AccessToken
                ?? throw new InvalidOperationException("Pegá el Access Token de producción de la cuenta de Mercado Pago.");

        // Si Mercado Pago no conoce el token, no se guarda nada.
        MercadoPagoUsuario usuario = await _mercadoPago.UsuarioAsync(token, ct)
            ?? throw new InvalidOperationException(
                "Mercado Pago no reconoció el token: revisá que sea el Access Token de producción.");

        // A blank notice key keeps the previous key, so this method cannot empty it.
        // DesconectarAsync removes the whole connection instead.
        string? clave = pedido.ClaveAvisos?.Trim() is { Length: > 0 } nueva
            ? nueva
            : anterior?.ClaveAvisos;

        // Reached only after Mercado Pago recognized the token. The display name falls back from
        // nickname to email to the numeric id, written in invariant culture.
        await _conexiones.GuardarAsync(alias, new MercadoPagoConexion(
            AccessToken: token,
            ClaveAvisos: clave,
            UsuarioId: usuario.Id,
            Usuario: usuario.Nickname ?? usuario.Email ?? usuario.Id.ToString(CultureInfo.InvariantCulture),
            ConectadaEl: DateTime.Now), ct);

        return await EstadoAsync(alias, ct);
    }

    public async Task<CrmMercadoPagoEstadoDTO> DesconectarAsync(string alias, CancellationToken ct = default)
    {
        // Same supervisor rule as connecting: the error text names connecting for both.
        await ExigirSupervisorAsync(alias);
        await _conexiones.BorrarAsync(alias, ct);
        return await EstadoAsync(alias, ct);
    }

    /// <summary>
    /// The sale's state and amount are checked first, then the company settings, then the agent and
    /// the user. The order is created at Mercado Pago only after all of these pass, so none of
    /// these checks can fail once an order exists.
    /// </summary>
    public async Task<CrmLinkPagoResultadoDTO> LinkDePagoAsync(string alias, int ticket,
        CrmLinkPagoPedidoDTO pedido, CancellationToken ct = default)
    {
        CrmVentaTicketDTO venta = await _embudo.VentaAsync(alias, ticket, ct);
        if (!venta.EsVenta)
        {
            throw new InvalidOperationException(
                "El ticket no es una venta: pasalo a venta para cobrarle.");
        }

        if (venta.Cerrada)
        {
            throw new InvalidOperationException("La venta ya está cerrada.");
        }

        if (venta.Cobrada)
        {
            throw new InvalidOperationException("La venta ya está cobrada.");
        }

        // A missing amount and an amount of zero or less get the same message, so a quote of 0.00
        // is refused like no quote.
        decimal importe = venta.Importe
            ?? throw new InvalidOperationException("La venta no tiene importe: cotizala primero.");
        if (importe <= 0)
        {
            throw new InvalidOperationException("La venta no tiene importe: cotizala primero.");
        }

        // Solo si esta empresa cobra con Mercado Pago.
        if (!await CobraConMercadoPagoAsync(alias, ct))
        {
            throw new InvalidOperationException(SinMercadoPago);
        }

        // Uses VigenteAsync, as the accrediting path does, rather than the plain read that
        // EstadoAsync uses for the status screen.
        MercadoPagoConexion conexion = await _conexiones.VigenteAsync(alias, ct)
            ?? throw new InvalidOperationException(
                "La empresa no tiene Mercado Pago conectado (CRM › Ajustes › Cobros).");

        // Checked before the order is created because the link goes out at the end as a message
        // from this agent.
        AgenteValidacionDTO agente = await _tickets.ValidarAgenteActualAsync()
            ?? throw new UnauthorizedAccessException("Para mandarle el link tenés que ser agente del CRM.");

        // The user id goes into the reference, and AcreditarAsync later acts as this user. A
        // missing, non-numeric or non-positive UserId claim stops the call here.
        int usuario = UsuarioId()
            ?? throw new UnauthorizedAccessException("No se pudo saber quién arma el link.");

        int horas = await HorasDelLinkAsync(alias, ct);
        // Local time plus the clamped hours. With 48 hours at 10:00 on the 1st, the message says
        // the link lasts until the 3rd at 10:00. The same hours go to Mercado Pago with the order.
        DateTime vence = DateTime.Now.AddHours(horas);
        // Example: ticket 1520 built by user 7 gives CRMT:1520:7.
        string referencia = Referencia(ticket, usuario);

        MercadoPagoOrden orden = await _mercadoPago.CrearOrdenAsync(conexion.AccessToken,
            MercadoPagoOrdenPedido.De(
                $"Venta #{ticket} · {venta.CuentaNombre}", importe, referencia, horas), ct);

        // Recorded before the sale moves or the message goes out, so a later failure still leaves
        // the link in the list with its order id.
        _registro.Agregar(alias, new CrmCobroDTO
        {
            Id = orden.Id,
            Referencia = referencia,
            Venta = ticket,
            Cuenta = venta.Cuenta,
            CuentaNombre = venta.CuentaNombre,
            Titulo = venta.Titulo,
            Ticket = ticket,
            Importe = importe,
            Creado = DateTime.Now,
            Vence = vence,
        });

        // Cobrar es la etapa siguiente.
        await _ventas.AvanzarAsync(alias, ticket, null, CrmVenta.Paso.EsperandoPago, ct);

        // A custom message replaces the default text, but the checkout URL is always appended on
        // its own line, so the contact gets the link either way.
        string texto = string.IsNullOrWhiteSpace(pedido.Mensaje)
            ? $"Podés pagar {CrmVenta.Plata(importe)} con Mercado Pago acá: {orden.CheckoutUrl}\n" +
              $"El link vale hasta el {vence:dd/MM} a las {vence:HH:mm}."
            : pedido.Mensaje.Trim() + "\n" + orden.CheckoutUrl;

        // A message that does not arrive undoes nothing: the order, the entry and the stage change
        // stay, and the result carries Enviado false with the reason.
        CrmEnvioMensajeResultado envio = await _tickets.EnviarMensajeAgenteAsync(
            ticket, texto, agente.AgenteNumero, false);

        return new CrmLinkPagoResultadoDTO
        {
            Url = orden.CheckoutUrl,
            Vence = vence,
            Importe = importe,
            Enviado = envio.Entregado,
            Aviso = envio.Entregado ? null : envio.Motivo ?? "No le llegó por la charla.",
        };
    }

    /// <summary>
    /// Handles a payment notice that carries an order id. It returns quietly when the company has
    /// no current connection, the order is unknown or not accredited, the reference is not one of
    /// these formats, or the payment was already handled. It throws only when processing a
    /// recognized, new payment fails.
    /// </summary>
    public async Task AcreditarAsync(string alias, string ordenId, CancellationToken ct = default)
    {
        MercadoPagoConexion? conexion = await _conexiones.VigenteAsync(alias, ct);
        if (conexion == null)
        {
            return;
        }

        // The order is always read back from Mercado Pago with the company's token, and nothing
        // happens until it reports accredited.
        MercadoPagoOrden? pago = await _mercadoPago.OrdenAsync(conexion.AccessToken, ordenId, ct);
        if (pago == null || !pago.Acreditada)
        {
            return;
        }

        // Un pago de saldo de cuenta corriente no es de una venta: se acredita solo.
        if (LeerReferenciaSaldo(pago.ExternalReference, out int bulkCuenta, out int bulkUsuario, out int? bulkTicket))
        {
            // CRMS references are tested first. A CRMT reference fails that test on its prefix and
            // goes on to LeerReferencia.
            await AcreditarSaldoAsync(alias, pago, bulkCuenta, bulkUsuario, bulkTicket, ct);
            return;
        }

        // CRMT:1520:7 gives ticket 1520 and user 7. Anything else, including a CRMT reference with
        // extra parts, is ignored.
        if (!LeerReferencia(pago.ExternalReference, out int ticket, out int usuario))
        {
            return;
        }

        // La notificación la manda Mercado Pago varias veces: sólo se actúa la primera.
        CrmPagoAcreditado acreditado = new(pago.Id, ticket, pago.Pagado, pago.AcreditadaEl, null, null);
        // Marked before any work is done; the catch at the end unmarks it when something throws.
        if (!_atendidos.Marcar(alias, acreditado))
        {
            return;
        }

        // Any exception from the user's scope reaches the catch below, which unmarks the payment,
        // logs it and rethrows.
        try
        {
            // Todo lo que se hace al acreditar se hace como el usuario que armó
            // el link: la empresa conectó Mercado Pago, no le dio a su software
            // permiso de hacer ventas por su cuenta.
            await _operador.ComoUsuarioAsync(alias, usuario, async sp =>
            {
                // Taken from the scope's provider so the sale, the funnel and the messages act as
                // the link's author rather than through this instance's own services.
                ICrmVentasService ventasComo = sp.GetRequiredService<ICrmVentasService>();
                ICrmEmbudoService embudoComo = sp.GetRequiredService<ICrmEmbudoService>();

                // Queda anotado aunque el resto falle: esa plata no se reintenta sola.
                CrmVentaTicketDTO venta = await embudoComo.VentaAsync(alias, ticket, ct);
                DateTime acreditadoEl = pago.AcreditadaEl;
                // Pagado updates the entry that has this reference. The factory builds an entry in
                // its place when needed, with Creado and Vence set to the accredited time.
                _registro.Pagado(alias, pago.ExternalReference, pago.Id, pago.Pagado, acreditadoEl, () => new CrmCobroDTO
                {
                    Referencia = pago.ExternalReference,
                    Venta = ticket,
                    Cuenta = venta.Cuenta,
                    CuentaNombre = venta.CuentaNombre,
                    Titulo = venta.Titulo,
                    Ticket = ticket,
                    Importe = pago.Pagado,
                    Creado = acreditadoEl,
                    Vence = acreditadoEl,
                });

                // Tolerance example: quoted 1000.00 and paid 1000.01 differ by 0.01, under 0.02,
                // so they match. Paid 999.98 is 0.02 off and does not match. A sale with no amount
                // never matches.
                bool coincide = venta.Importe is decimal importe
                    && Math.Abs(importe - pago.Pagado) < ToleranciaDelPago;

                // Only an open sale that is not yet charged moves to Pagado. A closed or already
                // charged one keeps its stage but still gets the note below.
                if (venta is { EsVenta: true, Cerrada: false, Cobrada: false } && coincide)
                {
                    await ventasComo.AvanzarAsync(alias, ticket, null, CrmVenta.Paso.Pagado, ct);
                }

                await ventasComo.AnotarAsync(alias, ticket,
                    $"Cobró {CrmVenta.Plata(pago.Pagado)} con Mercado Pago (orden {pago.Id}).");

                // Si lo que pagó no es lo que se cotizó, no se sigue solo. Si no, se
                // facturaba por un importe que nadie miró: o de menos, o de más.
                if (!coincide)
                {
                    // A sale with no quote prints as zero here.
                    string problema = $"Pagó {CrmVenta.Plata(pago.Pagado)} y la venta está cotizada por " +
                        $"{CrmVenta.Plata(venta.Importe ?? 0)}: no se avanzó ni se facturó.";
                    // Stored on the entry, so ListarAsync shows it as atender.
                    _registro.DelPago(alias, pago.Id, c => c.Problema = problema);
                    await ventasComo.AnotarAsync(alias, ticket, problema);
                }

                // Avisarle al contacto que ya se acreditó es lo primero y aparte:
                // no puede depender de que después el ERP responda o no.
                try
                {
                    ICRMTicketsService ticketsComo = sp.GetRequiredService<ICRMTicketsService>();
                    // The notice comes with no agent of its own, so the check runs as the link's
                    // author. If that user is not an agent, no thanks message is sent.
                    AgenteValidacionDTO? agente = await ticketsComo.ValidarAgenteActualAsync();
                    if (agente != null)
                    {
                        await ticketsComo.EnviarMensajeAgenteAsync(ticket,
                            "¡Recibimos tu pago de " + CrmVenta.Plata(pago.Pagado) + "! Gracias.",
                            agente.AgenteNumero, false);
                    }
                }
                catch (Exception ex)
                {
                    // Logged as a warning and swallowed, so a failed message does not reach the
                    // outer catch and unmark a payment that is already recorded and advanced.
                    MyLogger.logger.Warning(ex,
                        "[CRM-Cobros] El pago {Pago} se acreditó, pero no se le pudo avisar al contacto por el ticket {Ticket}",
                        pago.Id, ticket);
                }

                // Si la empresa definió la factura y pidió que salga sola, se factura
                // ni bien se acredita.
                CrmCobrosReglasDTO reglas = await _conexiones.LeerReglasAsync(alias, ct);
                // Uses the sale as read before it moved to Pagado, which is why Cobrada is not
                // required here. FacturarAsync then accepts the sale through _atendidos.DeLaVenta,
                // which finds the payment marked above.
                if (coincide && venta is { EsVenta: true, Cerrada: false }
                    && reglas.FacturarSola
                    && !string.IsNullOrWhiteSpace(reglas.ComprobanteFactura))
                {
                    try
                    {
                        // Resolved from the scope as the service interface, so automatic invoicing
                        // runs as the link's author through the same checks as the invoice button.
                        await sp.GetRequiredService<ICrmCobrosService>()
                            .FacturarAsync(alias, ticket, new CrmFacturarPedidoDTO(), ct);
                    }
                    catch (Exception ex)
                    {
                        // Lo esperable no da stack entero: el texto lo dice otra vez
                        // en la venta y en el panel, donde de verdad lo ven.
                        if (ex is not (InvalidOperationException or UnauthorizedAccessException))
                        {
                            MyLogger.logger.Error(ex,
                                "[CRM-Cobros] El pago {Pago} se acreditó, pero la venta {Ticket} no se pudo facturar sola",
                                pago.Id, ticket);
                        }

                        // Expected refusals keep their own message; any other failure gets a
                        // generic text telling the user to invoice with the button.
                        string motivo = ex is InvalidOperationException or UnauthorizedAccessException
                            ? ex.Message
                            : "falló el ERP, facturala con el botón de la venta";
                        _registro.DelPago(alias, pago.Id, c => c.Problema = "No se facturó sola: " + motivo);
                        await ventasComo.AnotarAsync(alias, ticket, "No pudo facturar sola: " + motivo);
                    }
                }

                // The result is thrown away by the await; true only fills the operator's return
                // value.
                return true;
            }, ct);
        }
        catch (Exception ex)
        {
            // Para que el reintento de Mercado Pago vuelva a procesarlo.
            _atendidos.Olvidar(alias, pago.Id);
            MyLogger.logger.Error(ex,
                "[CRM-Cobros] No se pudo acreditar la orden {Orden} de {Alias}", ordenId, alias);
            // Rethrows the same exception with its original stack after unmarking and logging.
            throw;
        }
    }

    /// <summary>
    /// Builds the settings screen: the saved rules plus the options for each one, read from the
    /// company's ERP tables. Sale vouchers are MOVCONTABLES with Tipo 1 and collection vouchers
    /// Tipo 4, both with Tipnum 2. Option keys are trimmed codes and bank or box numbers in
    /// invariant culture.
    /// </summary>
    public async Task<CrmCobrosAjustesDTO> AjustesAsync(string alias, CancellationToken ct = default)
    {
        await using SabioDbContext.SabioDbContext dbContext = _dbFactory.CreateDbContext(alias);

        // Las cajas con turno abierto: las demás se marcan sin turno.
        HashSet<short> abiertas = (await dbContext.Movcajas.AsNoTracking()
            .Where(m => m.Feccie == null)
            .Select(m => m.Nrocaj)
            .Distinct()
            .ToListAsync(ct))
            .ToHashSet();

        // Cash boxes are labelled in memory because the label depends on the open set. A box
        // counts as open when any of its movements has Feccie null.
        CrmCobrosAjustesDTO ajustes = new()
        {
            Reglas = await _conexiones.LeerReglasAsync(alias, ct),
            ComprobantesVenta = await dbContext.Comprobantes.AsNoTracking()
                .Where(c => c.Tabla == "MOVCONTABLES" && c.Tipo == 1 && c.Tipnum == 2)
                .OrderBy(c => c.Codigo)
                .Select(c => new CrmCobrosOpcionDTO
                {
                    Clave = c.Codigo.Trim(),
                    Texto = c.Codigo.Trim() + " · " + c.Descri.Trim(),
                })
                .ToListAsync(ct),
            CuentasBancarias = await dbContext.Cuebancos.AsNoTracking()
                .OrderBy(b => b.Numero)
                .Select(b => new CrmCobrosOpcionDTO
                {
                    Clave = b.Numero.ToString(CultureInfo.InvariantCulture),
                    Texto = (b.Ctaban ?? $"Cuenta {b.Numero}").Trim(),
                })
                .ToListAsync(ct),
            ComprobantesCobro = await dbContext.Comprobantes.AsNoTracking()
                .Where(c => c.Tabla == "MOVCONTABLES" && c.Tipo == 4 && c.Tipnum == 2)
                .OrderBy(c => c.Codigo)
                .Select(c => new CrmCobrosOpcionDTO
                {
                    Clave = c.Codigo.Trim(),
                    Texto = c.Codigo.Trim() + " · " + c.Descri.Trim(),
                })
                .ToListAsync(ct),
            Cajas = (await dbContext.Cajas.AsNoTracking()
                    .OrderBy(c => c.Numero)
                    .Select(c => new { c.Numero, c.Nombre })
                    .ToListAsync(ct))
                .Select(c => new CrmCobrosOpcionDTO
                {
                    Clave = c.Numero.ToString(CultureInfo.InvariantCulture),
                    Texto = (c.Nombre?.Trim() ?? $"Caja {c.Numero}") + " ("
                        + (abiertas.Contains(c.Numero) ? "abierta" : "sin turno abierto") + ")",
                })
                .ToList(),
        };
        return ajustes;
    }

    /// <summary>
    /// Supervisor only. Codes are normalized with Codigo: trimmed, uppercased, and null when blank.
    /// FacturarSola is turned off when no invoice voucher is chosen, so AcreditarAsync never tries
    /// to invoice without one. Returns the whole settings screen again.
    /// </summary>
    public async Task<CrmCobrosAjustesDTO> GuardarReglasAsync(string alias, CrmCobrosReglasDTO reglas,
        CancellationToken ct = default)
    {
        await ExigirSupervisorAsync(alias);
        await _conexiones.GuardarReglasAsync(alias, new CrmCobrosReglasDTO
        {
            ComprobanteFactura = Codigo(reglas.ComprobanteFactura),
            CuentaBancaria = reglas.CuentaBancaria,
            ComprobanteRecibo = Codigo(reglas.ComprobanteRecibo),
            Caja = reglas.Caja,

            // Sola no puede ser sin comprobante.
            FacturarSola = reglas.FacturarSola && Codigo(reglas.ComprobanteFactura) != null,
            CuentaTransferencias = reglas.CuentaTransferencias,
            AliasTransferencias = string.IsNullOrWhiteSpace(reglas.AliasTransferencias)
                ? null : reglas.AliasTransferencias.Trim(),

            HorasLink = Math.Clamp(reglas.HorasLink, 1, MaxHorasLink),
        }, ct);

        return await AjustesAsync(alias, ct);
    }

    /// <summary>
    /// Invoices a sale. It is called from the button, by automatic invoicing after a Mercado Pago
    /// payment, and after a confirmed transfer. It needs either a handled payment for the ticket or
    /// a sale already marked as charged. The voucher, CAE and receipt come from CrmFacturacion,
    /// then the PDF goes to the contact and the sale moves to Facturado.
    /// </summary>
    public async Task<CrmFacturaResultadoDTO> FacturarAsync(string alias, int ticket,
        CrmFacturarPedidoDTO pedido, CancellationToken ct = default)
    {
        CrmVentaTicketDTO venta = await _embudo.VentaAsync(alias, ticket, ct);
        if (!venta.EsVenta)
        {
            throw new InvalidOperationException("El ticket no es una venta.");
        }

        // Cerrada-Venta y Cerrada-Facturada son la misma venta: primero se factura y después se cierra.
        if (venta.Cerrada && !CrmVenta.Facturada(venta.EtapaNombre))
        {
            throw new InvalidOperationException("La venta está cerrada.");
        }

        // Facturar sin plata de por medio está mal: o se cobró, o alguien la cobró a mano.
        CrmPagoAcreditado? pago = _atendidos.DeLaVenta(alias, ticket);
        // A sale marked as charged by hand passes with pago null.
        if (pago == null && !venta.Cobrada)
        {
            throw new InvalidOperationException(
                "La venta todavía no está cobrada: mandale el link de pago o marcá que pagó por otro medio.");
        }

        // The rules are read fresh here, so a voucher changed in Ajustes applies to the next
        // invoice.
        CrmFacturaGrabada grabada = await _facturacion.FacturarAsync(alias, ticket,
            await _conexiones.LeerReglasAsync(alias, ct), pago, ct);

        // An ERP problem is raised as InvalidOperationException. The automatic callers turn that
        // type into a note on the sale instead of a logged error.
        if (grabada.Problema != null)
        {
            throw new InvalidOperationException(grabada.Problema);
        }

        string comprobante = grabada.Factura;
        CrmFacturaResultadoDTO resultado = new()
        {
            Comprobante = comprobante,
            Cae = grabada.Cae,
            Recibo = grabada.Recibo,
            YaEstaba = grabada.YaEstaba,
            Aviso = grabada.AvisoCobro,
        };

        // El cobro queda a la vista con su factura y su recibo.
        _registro.DeLaVenta(alias, ticket, c =>
        {
            c.Factura = comprobante;
            c.Recibo = grabada.Recibo ?? c.Recibo;
            // The entry's Problema becomes the receipt warning, or is cleared when there is none.
            // An existing receipt is kept when none came back.
            c.Problema = grabada.AvisoCobro;
        });

        // Si el mismo pedido llega dos veces, el comprobante ya estaba: no se
        // le manda la misma factura al contacto otra vez.
        if (!grabada.YaEstaba)
        {
            // With voucher X, CAE 123 and receipt R, the note reads "Facturó con X (CAE 123) y
            // registró el cobro con R."; with neither CAE nor receipt it is just "Facturó con X.".
            string mensaje = "Facturó con " + comprobante + (grabada.Cae is { } cae ? " (CAE " + cae + ")" : "")
                + (grabada.Recibo is { } rec ? " y registró el cobro con " + rec + "." : ".");
            await _ventas.AnotarAsync(alias, ticket, mensaje);

            // El PDF es el del propio comprobante, el mismo que imprime el ERP,
            // y no se guarda nada aparte.
            byte[] pdf = await _reportes.ImprimirComprobante(alias, grabada.Asiento!.Value, true, 0);
            // An empty array means the voucher has no print layout. The invoice stands and only a
            // warning is added.
            if (pdf.Length == 0)
            {
                resultado.Aviso = Sumar(resultado.Aviso,
                    "El comprobante no tiene diseño de impresión: no hay PDF para mandar.");
            }
            else
            {
                try
                {
                    // Expected refusals in the agent check or the send become warnings in the
                    // result. The invoice is already recorded, and the sale still moves to
                    // Facturado below.
                    AgenteValidacionDTO agente = await _tickets.ValidarAgenteActualAsync()
                        ?? throw new UnauthorizedAccessException(
                            "Para mandarle la factura tenés que ser agente del CRM.");
                    string texto = string.IsNullOrWhiteSpace(pedido.Mensaje)
                        ? "Te paso la factura " + comprobante + "."
                        : pedido.Mensaje.Trim();

                    // The file name keeps the text after the first space: "FA 0001-123" gives
                    // "Factura 0001-123.pdf". A code with no space is used whole.
                    CrmEnvioMensajeResultado envio = await _tickets.EnviarMensajeAgenteConMediaAsync(
                        ticket, texto, agente.AgenteNumero, pdf,
                        "Factura " + comprobante.Split(' ', 2)[^1] + ".pdf", "documento", false);

                    // Si no le llegó por la charla, se avisa.
                    resultado.Enviado = envio.Entregado;
                    if (!envio.Entregado)
                    {
                        resultado.Aviso = Sumar(resultado.Aviso,
                            envio.Motivo ?? "No le llegó por la charla.");
                    }
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or InvalidOperationException)
                {
                    resultado.Aviso = Sumar(resultado.Aviso, "No se le mandó por la charla: " + ex.Message);
                }
            }
        }

        // Terminar de facturar es la última etapa: se cierra ahí.
        await _ventas.AvanzarAsync(alias, ticket, null, CrmVenta.Paso.Facturado, ct);
        // Read again so the caller gets the sale with its stage after Facturado.
        resultado.Venta = await _embudo.VentaAsync(alias, ticket, ct);
        return resultado;
    }

    /// <summary>
    /// Builds the balance view of one account. The overdue amount is computed here from Movctas.
    /// The total and the list of overdue documents come from CrmFacturacion on PostgreSQL.
    /// PuedeCobrar tells whether a balance link can be built.
    /// </summary>
    public async Task<CrmSaldoCuentaDTO> SaldoAsync(string alias, int cuenta,
        CancellationToken ct = default)
    {
        await using SabioDbContext.SabioDbContext dbContext = _dbFactory.CreateDbContext(alias);

        // Matched by Numint. An unknown account raises KeyNotFoundException, unlike the
        // InvalidOperationException refusals elsewhere.
        CuentasModel? cta = await dbContext.Cuentas.AsNoTracking()
            .Where(c => c.Numint == cuenta)
            .FirstOrDefaultAsync(ct);
        if (cta == null)
        {
            throw new KeyNotFoundException("No existe esa cuenta.");
        }

        // Saldo = debe - haber por la contrapartida, como en la cartera. Se filtra
        // por VENCTO: en la factura cae el vencimiento de cobro, en el cobro el de pago.
        DateTime hoy = DateTime.Today;
        // Only movements due before today count, so one that falls due today is not yet overdue.
        List<MovctasModel> vencidos = await dbContext.Movctas.AsNoTracking()
            .Where(m => m.Contrac == cuenta && m.Vencto != null && m.Vencto < hoy)
            .ToListAsync(ct);
        // The company's invoice/debit-note and receipt codes from its COMPROBANTES; the checks below
        // read them through this local, named as its class.
        CajaCuentaCorrienteServicio CajaCuentaCorrienteServicio = await CajaCuentaCorrienteServicio.LeerAsync(dbContext, ct);

        // Buscado sin importar mayúsculas: en el ERP los códigos andan en los dos casos.
        bool EsFactura(string? comp)
        {
            string? codigo = Codigo(comp);
            // Codigo uppercases the movement's code, and each configured code is uppercased before
            // the comparison, so "fa" matches "FA". A blank code never matches.
            return codigo != null && CajaCuentaCorrienteServicio.CodigosFactura
                .Any(f => f.ToUpperInvariant() == codigo);
        }

        bool EsCobro(string? comp)
        {
            string? codigo = Codigo(comp);
            return codigo != null && CajaCuentaCorrienteServicio.CodigosCobro
                .Any(c => c.ToUpperInvariant() == codigo);
        }

        // Invoices add Debe minus Haber, and collections subtract Haber minus Debe. Example:
        // overdue invoices of 1500 and a receipt of 600 give 900. Receipts larger than invoices
        // give a negative figure, which is raised to 0 and rounded to cents below. Movements of
        // neither kind are left out.
        decimal vencido = vencidos.Where(m => EsFactura(m.Comprant)).Sum(m => (m.Debe ?? 0) - (m.Haber ?? 0))
            - vencidos.Where(m => EsCobro(m.Comprant)).Sum(m => (m.Haber ?? 0) - (m.Debe ?? 0));

        // Cobrar el saldo con link pide Mercado Pago vigente y el recibo, el banco y la caja elegidos.
        CrmCobrosReglasDTO reglas = await _conexiones.LeerReglasAsync(alias, ct);
        bool cobraConMercadoPago = await CobraConMercadoPagoAsync(alias, ct);
        // Read for PuedeCobrar, which needs Mercado Pago enabled, a current connection, and a
        // receipt voucher, a bank account and a cash box all chosen.
        MercadoPagoConexion? conexion = await _conexiones.VigenteAsync(alias, ct);
        // The total and the overdue invoices one by one, from the account's pending documents (CrmFacturacion),
        // whose SQL is PostgreSQL's: a Firebird company's balance keeps CUENTAS.SALDO and names none, as before.
        CrmSaldoCuentaDTO? pendientes = dbContext.Database.IsNpgsql() ? await _facturacion.SaldoAsync(cuenta, reglas) : null;

        // Total prefers CrmFacturacion's figure, then the account's stored balance, then zero.
        return new CrmSaldoCuentaDTO
        {
            Cuenta = cuenta,
            Nombre = cta.Nombre?.Trim() ?? $"Cuenta {cuenta}",
            Total = pendientes?.Total ?? cta.Saldo ?? 0,
            Vencido = Math.Round(Math.Max(0, vencido), 2),
            Vencidos = pendientes?.Vencidos ?? [],
            PuedeCobrar = cobraConMercadoPago && conexion != null
                && !string.IsNullOrWhiteSpace(reglas.ComprobanteRecibo)
                && reglas.CuentaBancaria != null && reglas.Caja != null,
        };
    }


    /// <summary>
    /// Builds a Mercado Pago link for an account's balance. The amount defaults to the overdue
    /// figure from SaldoAsync, the request may override it, and it is rounded to cents. The
    /// reference CRMS:cuenta:usuario, plus :ticket when there is one, carries what
    /// AcreditarSaldoAsync needs to write the receipt.
    /// </summary>
    public async Task<CrmLinkPagoResultadoDTO> LinkDeSaldoAsync(string alias, int cuenta,
        CrmLinkSaldoPedidoDTO pedido, CancellationToken ct = default)
    {
        if (!await CobraConMercadoPagoAsync(alias, ct))
        {
            throw new InvalidOperationException(SinMercadoPago);
        }

        // SaldoAsync throws KeyNotFoundException for an unknown account before anything is
        // created.
        CrmSaldoCuentaDTO saldo = await SaldoAsync(alias, cuenta, ct);
        if (!saldo.PuedeCobrar)
        {
            throw new InvalidOperationException(
                "Para cobrar saldos con link conectá Mercado Pago y elegí la cuenta del banco, el recibo y la caja en CRM › Ajustes › Cobros.");
        }

        // A requested 120.004 becomes 120.00. A request of zero or less, or no request with
        // nothing overdue, is refused.
        decimal importe = Math.Round(pedido.Importe ?? saldo.Vencido, 2);
        if (importe <= 0)
        {
            throw new InvalidOperationException("La cuenta no tiene saldo vencido.");
        }

        int usuario = UsuarioId()
            ?? throw new UnauthorizedAccessException("No se pudo saber quién arma el link.");

        MercadoPagoConexion conexion = await _conexiones.VigenteAsync(alias, ct);

        await using SabioDbContext.SabioDbContext dbContext = _dbFactory.CreateDbContext(alias);
        string? nombreCuenta = await dbContext.Cuentas.AsNoTracking()
            .Where(c => c.Numint == cuenta)
            .Select(c => c.Nombre)
            .FirstOrDefaultAsync(ct);
        string nombre = nombreCuenta ?? $"cuenta {cuenta}";

        int horas = await HorasDelLinkAsync(alias, ct);
        DateTime vence = DateTime.Now.AddHours(horas);
        // The reference is built again for the entry with the same arguments, so the order and the
        // entry carry the same text.
        MercadoPagoOrden orden = await _mercadoPago.CrearOrdenAsync(conexion.AccessToken,
            MercadoPagoOrdenPedido.De("Saldo de cuenta corriente · " + nombre.Trim(), importe,
                ReferenciaSaldo(cuenta, usuario, pedido.Ticket), horas), ct);

        CrmLinkPagoResultadoDTO resultado = new()
        {
            Url = orden.CheckoutUrl,
            Vence = vence,
            Importe = importe,
        };

        // EsSaldo marks the entry for ListarAsync, where a paid balance counts as cobrado only
        // once it has a receipt.
        _registro.Agregar(alias, new CrmCobroDTO
        {
            Id = orden.Id,
            Referencia = ReferenciaSaldo(cuenta, usuario, pedido.Ticket),
            EsSaldo = true,
            Cuenta = cuenta,
            CuentaNombre = nombre.Trim(),
            Titulo = TituloSaldo,
            Ticket = pedido.Ticket,
            Importe = importe,
            Creado = DateTime.Now,
            Vence = vence,
        });

        // Sin ticket, el link queda armado pero no se manda por la charla.
        if (pedido.Ticket is not int ticket)
        {
            resultado.Aviso = "Quedó armado sin mandar.";
            return resultado;
        }

        // Checked after the order and the entry exist, so without agent rights the link stays
        // recorded and this call throws.
        AgenteValidacionDTO agente = await _tickets.ValidarAgenteActualAsync()
            ?? throw new UnauthorizedAccessException("Para mandarle el link tenés que ser agente del CRM.");

        // The overdue wording is used only when the amount equals the overdue figure exactly. A
        // partial or larger amount gets the neutral text.
        string texto = importe == saldo.Vencido
            ? $"Tenés {CrmVenta.Plata(importe)} vencidos en la cuenta corriente. " +
              $"Podés pagarlos con Mercado Pago acá: {orden.CheckoutUrl}\n" +
              $"El link vale hasta el {vence:dd/MM} a las {vence:HH:mm}."
            : $"Podés pagar {CrmVenta.Plata(importe)} de la cuenta corriente con Mercado Pago acá: {orden.CheckoutUrl}\n" +
              $"El link vale hasta el {vence:dd/MM} a las {vence:HH:mm}.";

        CrmEnvioMensajeResultado envio = await _tickets.EnviarMensajeAgenteAsync(
            ticket, texto, agente.AgenteNumero, false);

        resultado.Enviado = envio.Entregado;
        resultado.Aviso = envio.Entregado ? null : envio.Motivo ?? "No le llegó por la charla.";
        return resultado;
    }

    /// <summary>
    /// Cierra un link de saldo: graba el recibo del cobro en la cuenta corriente.
    /// Si algo falla, el pago se olvida para que el reintento de Mercado Pago lo
    /// vuelva a procesar.
    /// </summary>
    private async Task AcreditarSaldoAsync(string alias, MercadoPagoOrden pago, int cuenta, int usuario,
        int? ticket, CancellationToken ct)
    {
        // Writes the receipt of a paid balance link, as the user who built it, and messages the
        // contact when the link had a ticket. Ticket 0 because a balance belongs to no sale; the
        // payment id still deduplicates repeated notices.
        CrmPagoAcreditado acreditado = new(pago.Id, 0, pago.Pagado, pago.AcreditadaEl);
        if (!_atendidos.Marcar(alias, acreditado))
        {
            return;
        }

        try
        {
            // Read before acting as the user, so the receipt uses the company's voucher, bank and
            // cash box.
            CrmCobrosReglasDTO reglas = await _conexiones.LeerReglasAsync(alias, ct);
            // This context serves only the name lookup and closes before the user's scope starts.
            await using (SabioDbContext.SabioDbContext dbContext = _dbFactory.CreateDbContext(alias))
            {
                string? nombreCuenta = await dbContext.Cuentas.AsNoTracking()
                    .Where(c => c.Numint == cuenta)
                    .Select(c => c.Nombre)
                    .FirstOrDefaultAsync(ct);
                // Recorded as paid before the receipt is tried, so the money shows even when the
                // receipt fails.
                _registro.Pagado(alias, pago.ExternalReference, pago.Id, pago.Pagado, acreditado.Fecha, () => new CrmCobroDTO
                {
                    Referencia = pago.ExternalReference,
                    EsSaldo = true,
                    Cuenta = cuenta,
                    CuentaNombre = nombreCuenta?.Trim() ?? $"Cuenta {cuenta}",
                    Titulo = TituloSaldo,
                    Ticket = ticket,
                    Importe = pago.Pagado,
                    Creado = acreditado.Fecha,
                    Vence = acreditado.Fecha,
                });
            }

            await _operador.ComoUsuarioAsync(alias, usuario, async sp =>
            {
                (string? recibo, int? asiento, string? problema) = await sp.GetRequiredService<CrmFacturacion>()
                    .CobrarSaldoAsync(alias, cuenta, reglas, acreditado);

                // A failed receipt is not an exception: it becomes the entry's Problema and is
                // logged. The payment stays marked, so a repeated notice does not try to write it
                // again.
                _registro.DelPago(alias, pago.Id, c =>
                {
                    c.Recibo = recibo;
                    c.Problema = problema == null ? null : "El recibo no se grabó: " + problema;
                });

                if (problema != null)
                {
                    MyLogger.logger.Warning(
                        "[CRM-Cobros] El pago {Pago} del saldo de la cuenta {Cuenta} se acreditó, pero el recibo no se grabó: {Problema}",
                        pago.Id, cuenta, problema);
                }

                // Without a ticket there is nobody to write to, and the work ends here.
                if (ticket is not int numero)
                {
                    return true;
                }

                // Un pago de saldo lleva el PDF del recibo, igual que una venta
                // facturada: el cliente lo puede descargar por la charla.
                ICRMTicketsService ticketsComo = sp.GetRequiredService<ICRMTicketsService>();
                try
                {
                    AgenteValidacionDTO? agente = await ticketsComo.ValidarAgenteActualAsync();
                    // A user without agent rights gets no messages sent, and no error is raised.
                    if (agente == null)
                    {
                        return true;
                    }

                    await ticketsComo.EnviarMensajeAgenteAsync(numero,
                        "¡Recibimos tu pago de " + CrmVenta.Plata(pago.Pagado) + "! Gracias.",
                        agente.AgenteNumero, false);

                    // When the receipt failed, a second message tells of the pending manual
                    // receipt, sent with the last argument true unlike the others, and no PDF is
                    // sent.
                    if (problema != null)
                    {
                        await ticketsComo.EnviarMensajeAgenteAsync(numero,
                            $"Mercado Pago acreditó {CrmVenta.Plata(pago.Pagado)} del saldo (orden {pago.Id}), " +
                            $"pero el recibo no se grabó: {problema} Hacelo a mano.",
                            agente.AgenteNumero, true);
                        return true;
                    }

                    // A PDF goes out only when there is an entry number and the print is not
                    // empty. Its name follows the same split as invoices.
                    if (asiento is int numasiento)
                    {
                        byte[] pdf = await sp.GetRequiredService<IReportesConDbContextService>()
                            .ImprimirComprobante(alias, numasiento, true, 0);
                        if (pdf is { Length: > 0 })
                        {
                            await ticketsComo.EnviarMensajeAgenteConMediaAsync(numero,
                                "Te paso el recibo " + recibo + ".", agente.AgenteNumero, pdf,
                                "Recibo " + recibo.Split(' ', 2)[^1] + ".pdf", "documento", false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Swallowed, so a failed message does not unmark a payment whose receipt was
                    // already written.
                    MyLogger.logger.Warning(ex,
                        "[CRM-Cobros] El pago {Pago} del saldo se acreditó, pero no se le pudo avisar al contacto por el ticket {Ticket}",
                        pago.Id, numero);
                }

                return true;
            }, ct);
        }
        catch (Exception ex)
        {
            // Para que el reintento de Mercado Pago vuelva a procesarlo.
            _atendidos.Olvidar(alias, pago.Id);
            MyLogger.logger.Error(ex,
                "[CRM-Cobros] No se pudo acreditar el pago {Pago} del saldo de la cuenta {Cuenta} de {Alias}",
                pago.Id, cuenta, alias);
            throw;
        }
    }

    /// <summary>
    /// Lists the charges recorded between the two dates and gives each one a state for the panel.
    /// Unpaid Mercado Pago links of sales no longer in progress are dropped. Transfers also get a
    /// signed image URL and the checks from Chequeos.
    /// </summary>
    public async Task<CrmCobrosListaDTO> ListarAsync(string alias, DateTime desde, DateTime hasta,
        CancellationToken ct = default)
    {
        CrmCobrosReglasDTO reglas = await _conexiones.LeerReglasAsync(alias, ct);
        bool factura = !string.IsNullOrWhiteSpace(reglas.ComprobanteFactura);

        List<CrmCobroDTO> cobros = _registro.Listar(alias, desde, hasta);

        // El link sin pagar de una venta que ya no está en curso no se muestra:
        // ya se resolvió por otro lado.
        List<int> tickets = cobros.Where(c => c.PagoId == null && c.Medio == "mercadopago" && c.Venta != null)
            .Select(c => c.Venta!.Value).Distinct().ToList();
        // The funnel is asked once for all these sales rather than once per entry.
        if (tickets.Count > 0)
        {
            HashSet<int> enCurso = await _embudo.EnCursoAsync(alias, tickets, ct);
            cobros.RemoveAll(c => c.PagoId == null && c.Medio == "mercadopago"
                && c.Venta is int venta && !enCurso.Contains(venta));
        }

        DateTime ahora = DateTime.Now;
        foreach (CrmCobroDTO cobro in cobros)
        {
            bool transferencia = cobro.Medio == "transferencia";

            // Unconfirmed transfers are rechazado or revisar. Unpaid links are vencido once Vence
            // has passed, else esperando. A paid entry with a Problema is atender, and a balance
            // is atender until it has a receipt. A sale is facturado with an invoice, atender when
            // the company invoices but it has none, else cobrado. Example: a paid sale link with
            // no invoice, in a company with an invoice voucher, shows atender.
            cobro.Estado = transferencia && cobro.PagoId == null
                ? (cobro.Rechazado ? "rechazado" : "revisar")
                : cobro.PagoId == null
                    ? cobro.Vence < ahora ? "vencido" : "esperando"
                    : cobro.Problema != null ? "atender"
                    : cobro.EsSaldo ? (cobro.Recibo == null ? "atender" : "cobrado")
                    : cobro.Factura != null ? "facturado"
                    : factura ? "atender" : "cobrado";

            if (transferencia)
            {
                // For transfers Detalle is the image id, and the media path is signed for this
                // company.
                if (cobro.Detalle is int idImagen)
                {
                    // La imagen del comprobante va con la dirección firmada para la empresa.
                    cobro.ImagenUrl = _firmador.Firmar($"/crm/media/{idImagen}", alias);
                }

                cobro.Chequeos = Chequeos(alias, cobro, reglas);
            }
        }

        return new CrmCobrosListaDTO { Cobros = cobros, Factura = factura };
    }

    /// <summary>Lo que dice el comprobante, cruzado con lo que el supervisor habilitó.</summary>
    private List<CrmCobroChequeoDTO> Chequeos(string alias, CrmCobroDTO cobro,
        CrmCobrosReglasDTO reglas)
    {
        // Builds four checks: amount, destination, date and operation number. Each shows what was
        // read, what was expected, and Ok. An entry with no reading gets an empty one, so the
        // checks that rely on it report "no se lee" and fail.
        CrmTransferenciaLeidaDTO leido = cobro.Leido ?? new CrmTransferenciaLeidaDTO();
        List<CrmCobroChequeoDTO> chequeos = [];

        // Expected 5000.00 and read 5000.00 pass. Read 4999.99 is 0.01 off and fails, because the
        // bound is strictly below 0.01.
        chequeos.Add(new CrmCobroChequeoDTO
        {
            Que = "Importe",
            Leido = leido.Importe is decimal lei ? CrmVenta.Plata(lei) : "no se lee",
            Esperado = cobro.Importe > 0 ? CrmVenta.Plata(cobro.Importe) : "nada pendiente",
            Ok = leido.Importe is decimal x
                && Math.Abs(x - cobro.Importe) < 0.01m,
        });

        // Alias o CBU: cualquiera de los dos vale como destino.
        string destino = string.Join(" · ",
            new[] { leido.DestinoAlias, leido.DestinoCbu, leido.DestinoNombre }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
        // The expected destination is the company's transfer alias. It may match either the alias
        // or the CBU that was read; the holder name is only shown.
        string? esperado = reglas.AliasTransferencias?.Trim();
        chequeos.Add(new CrmCobroChequeoDTO
        {
            Que = "Destino",
            Leido = string.IsNullOrEmpty(destino) ? "no se lee" : destino,
            Esperado = string.IsNullOrEmpty(esperado) ? "falta el alias en Ajustes › Cobros" : esperado,
            Ok = !string.IsNullOrEmpty(esperado)
                && (Igual(leido.DestinoAlias, esperado) || Igual(leido.DestinoCbu, esperado)),
        });

        // Only an exact yyyy-MM-dd date is accepted. It passes from the day of Vence up to today:
        // with Vence on the 10th, a transfer dated the 12th passes once today is the 12th or
        // later, and one dated the 9th fails.
        DateTime? fecha = DateTime.TryParseExact(leido.Fecha, "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime f) ? f : null;
        chequeos.Add(new CrmCobroChequeoDTO
        {
            Que = "Fecha",
            Leido = fecha is DateTime lee ? $"{lee:dd/MM/yyyy}"
                + (string.IsNullOrWhiteSpace(leido.Hora) ? "" : " " + leido.Hora) : "no se lee",
            Esperado = $"desde el {cobro.Vence:dd/MM}",
            Ok = fecha is DateTime cuando && cuando >= cobro.Vence.Date && cuando <= DateTime.Today,
        });

        // El número de operación es el documento del cobro: si se repite, es una
        // captura reciclada.
        string? operacion = cobro.Operacion;
        // Looks for another entry with the same operation number, leaving this one out by id. Any
        // match fails this check, while ConfirmarTransferenciaAsync blocks only a match that was
        // already paid.
        CrmCobroDTO? usada = operacion == null
            ? null : _registro.ConOperacion(alias, operacion, cobro.Id);
        chequeos.Add(new CrmCobroChequeoDTO
        {
            Que = "Operación",
            Leido = cobro.Operacion ?? "no se lee",
            Esperado = usada == null ? "no usada antes"
                : $"ya se usó: {usada.CuentaNombre}, {usada.Creado:dd/MM}",
            Ok = cobro.Operacion != null && usada == null,
        });

        return chequeos;
    }

    /// <summary>
    /// Compares ignoring case and anything that is not a letter or digit: "mi.alias-pago" and "MI
    /// ALIAS PAGO" both become MIALIASPAGO and match. A null or blank reading never matches.
    /// </summary>
    private static bool Igual(string leido, string esperado)
    {
        static string Limpio(string x) => new string(x.Where(char.IsLetterOrDigit).ToArray())
            .ToUpperInvariant();
        return !string.IsNullOrWhiteSpace(leido) && Limpio(leido) == Limpio(esperado);
    }

    /// <summary>
    /// Confirms a transfer that a person checked against the bank. It needs the explicit seen flag,
    /// a transfer bank account in the rules, and the cash-box permission. It refuses an operation
    /// number that was already paid on another entry. It then marks the payment and records who
    /// confirmed it. A sale still in progress is advanced and invoiced; otherwise the money becomes
    /// a balance receipt on the account.
    /// </summary>
    public async Task<CrmCobroDTO> ConfirmarTransferenciaAsync(string alias, string id,
        CrmTransferenciaRevisionDTO revision, CancellationToken ct = default)
    {
        CrmCobroDTO cobro = _registro.Buscar(alias, id)
            ?? throw new KeyNotFoundException("No está esa transferencia.");
        if (cobro.Medio != "transferencia")
        {
            throw new InvalidOperationException("No es una transferencia.");
        }

        if (cobro.PagoId != null)
        {
            throw new InvalidOperationException("La transferencia ya está confirmada.");
        }

        if (!revision.Vista)
        {
            throw new InvalidOperationException(
                "Confirmá que viste la transferencia en la cuenta del banco: la captura sola no alcanza.");
        }

        CrmCobrosReglasDTO reglas = await _conexiones.LeerReglasAsync(alias, ct);
        short banco = reglas.CuentaTransferencias
            ?? throw new InvalidOperationException(
                "Elegí en CRM › Ajustes › Cobros la cuenta del banco donde entran las transferencias.");

        // Checked after the bank account so that a missing setting is reported before a permission
        // problem.
        await ExigirPermisoDeCobrarAsync(alias, reglas);

        // El número de operación del banco es el documento del cobro: si ya se
        // cobró con otra captura, no se confirma de nuevo.
        if (cobro.Operacion is string operacion)
        {
            CrmCobroDTO? usada = _registro.ConOperacion(alias, operacion, id);
            if (usada?.PagoId != null)
            {
                throw new InvalidOperationException(
                    $"La operación {operacion} ya se cobró ({usada.CuentaNombre}, {usada.PagadoEl:dd/MM}).");
            }
        }

        // The amount read from the receipt wins over the expected one. An entry with neither above
        // zero cannot be confirmed.
        decimal importe = cobro.Pagado ?? cobro.Importe;
        if (importe <= 0)
        {
            throw new InvalidOperationException("El comprobante no dice el importe.");
        }

        // The id is "tr-" plus the image id, which sets it apart from Mercado Pago order ids. The
        // operation falls back to "captura" plus that id when none was read, and the chosen bank
        // goes with the payment.
        CrmPagoAcreditado pago = new($"tr-{cobro.Detalle}", cobro.Venta ?? 0,
            importe, DateTime.Now, cobro.Operacion ?? $"captura {cobro.Detalle}", banco);
        // Marked so that FacturarAsync finds it through DeLaVenta when the transfer belongs to a
        // sale; a balance transfer uses ticket 0.
        _atendidos.Marcar(alias, pago);

        // The user's name, or "un usuario", followed by the time in dd/MM HH:mm.
        string quien = $"{Usuario()} · {DateTime.Now:dd/MM HH:mm}";
        // Problema is cleared, so an earlier issue no longer shows the entry as atender.
        _registro.DelId(alias, id, c =>
        {
            c.PagoId = pago.Id;
            c.PagadoEl = pago.Fecha;
            c.Pagado = importe;
            c.RevisadoPor = quien;
            c.Problema = null;
        });

        if (cobro.Ticket is int ticket)
        {
            await AvisarAsync(ticket,
                "¡Recibimos tu transferencia de " + CrmVenta.Plata(importe) + "! Gracias.");
        }

        // El resto es lo mismo que hace una confirmación de Mercado Pago.
        if (cobro.Venta is int venta && await _embudo.EnCursoAsync(alias, [venta], ct) is var vivos
            && vivos.Contains(venta))
        {
            // Only a sale that the funnel still reports in progress is advanced and invoiced. Any
            // other entry, with or without a sale, has its money applied to the account through a
            // balance receipt.
            await _ventas.AvanzarAsync(alias, venta, null, CrmVenta.Paso.Pagado, ct);
            await _ventas.AnotarAsync(alias, venta,
                $"Cobró {CrmVenta.Plata(importe)} por transferencia ({pago.Operacion}), confirmada por {quien}.");
            // Si la empresa definió la factura, se factura al confirmar el cobro.
            if (!string.IsNullOrWhiteSpace(reglas.ComprobanteFactura))
            {
                try
                {
                    // Only InvalidOperationException becomes a note on the entry; other exceptions
                    // reach the caller.
                    await FacturarAsync(alias, venta, new CrmFacturarPedidoDTO(), ct);
                }
                catch (InvalidOperationException ex)
                {
                    _registro.DelId(alias, id, c => c.Problema = "No se facturó: " + ex.Message);
                }
            }
        }
        else
        {
            (string? recibo, int? asiento, string? problema) = await _facturacion.CobrarSaldoAsync(alias,
                cobro.Cuenta, reglas, pago);

            _registro.DelId(alias, id, c =>
            {
                c.Recibo = recibo;
                c.Problema = problema == null ? null : "El recibo no se grabó: " + problema;
            });

            // The receipt PDF is sent only when a receipt, its entry number and a ticket are all
            // present, and the print is not empty.
            if (recibo != null && asiento is { } numasiento && cobro.Ticket is int numero)
            {
                byte[]? pdf = await _reportes.ImprimirComprobante(alias, numasiento, true, 0);
                if (pdf is { Length: > 0 })
                {
                    await AvisarAsync(numero, "Te paso el recibo " + recibo + ".", pdf,
                        "Recibo " + recibo.Split(' ', 2)[^1] + ".pdf");
                }
            }
        }

        // Read again so the caller sees every change made above.
        return _registro.Buscar(alias, id)!;
    }

    /// <summary>
    /// Marks a pending transfer as rejected and records who did it, without recording any payment.
    /// With PedirOtro and a ticket, the contact is asked for a clearer receipt.
    /// </summary>
    public async Task<CrmCobroDTO> RechazarTransferenciaAsync(string alias, string id,
        CrmTransferenciaRevisionDTO revision, CancellationToken ct = default)
    {
        CrmCobroDTO cobro = _registro.Buscar(alias, id)
            ?? throw new KeyNotFoundException("No está esa transferencia.");
        if (cobro.PagoId != null)
        {
            throw new InvalidOperationException("La transferencia ya está confirmada.");
        }

        await ExigirPermisoDeCobrarAsync(alias, await _conexiones.LeerReglasAsync(alias, ct));

        string quien = $"{Usuario()} · {DateTime.Now:dd/MM HH:mm}";
        _registro.DelId(alias, id, c =>
        {
            c.Rechazado = true;
            c.RevisadoPor = quien;
        });

        if (revision.PedirOtro && cobro.Ticket is int ticket)
        {
            await AvisarAsync(ticket,
                "No pudimos confirmar la transferencia con ese comprobante. " +
                "¿Nos mandás otro donde se vean el importe, la fecha y el número de operación?");
        }

        return _registro.Buscar(alias, id)!;
    }

    /// <summary>
    /// Quién aplica la plata tiene que poder mover la caja en la que queda el
    /// recibo. Si la empresa no definió caja, vale supervisor: nadie más debería
    /// estar tocando cobros en una empresa que no se ordenó del todo.
    /// </summary>
    private async Task ExigirPermisoDeCobrarAsync(string alias, CrmCobrosReglasDTO reglas)
    {
        bool permitida;
        if (reglas.Caja is short caja)
        {
            // Passes when the rules' box number is among the boxes that ObtenerCajasAsync returns
            // for this request.
            List<CajaOpcionDTO> cajas = await _cobrosPagos.ObtenerCajasAsync();
            permitida = cajas.Any(c => c.Numero == caja);
        }
        else
        {
            permitida = await _sistemaConfig.EsUsuarioSupervisorAsync(alias);
        }

        if (!permitida)
        {
            throw new UnauthorizedAccessException(reglas.Caja is short sinCaja
                ? $"Para confirmar cobros tenés que poder usar la caja {sinCaja} (la del recibo)."
                : "Sólo un supervisor puede confirmar cobros mientras no haya una caja elegida en Ajustes › Cobros.");
        }
    }

    /// <summary>Le escribe al contacto del ticket; si no se puede, queda en el log.</summary>
    private async Task AvisarAsync(int ticket, string texto, byte[]? pdf = null, string? archivo = null)
    {
        // Only the two expected refusal types are logged and swallowed; any other exception from
        // the ticket service reaches the caller. Without agent rights nothing is sent.
        try
        {
            AgenteValidacionDTO? agente = await _tickets.ValidarAgenteActualAsync();
            if (agente == null)
            {
                return;
            }

            if (pdf == null)
            {
                await _tickets.EnviarMensajeAgenteAsync(ticket, texto, agente.AgenteNumero, false);
                return;
            }

            await _tickets.EnviarMensajeAgenteConMediaAsync(ticket, texto, agente.AgenteNumero,
                pdf, archivo, "documento", false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            MyLogger.logger.Warning(ex,
                "[CRM-Cobros] No se le pudo escribir al contacto por el ticket {Ticket}", ticket);
        }
    }

    // ---------------------------------------------------------------- Utilidades

    private int? UsuarioId()
    {
        // A UserId claim of "42" gives 42. "0", "-3", non-numeric text, no claim or no HttpContext
        // give null.
        string? valor = _http.HttpContext?.User.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
        return int.TryParse(valor, out int id) && id > 0 ? id : null;
    }

    /// <summary>
    /// A missing or blank User claim, or no HttpContext, gives "un usuario".
    /// </summary>
    private string Usuario()
    {
        // El mismo claim con el que se anotan las obsolmedornes de la venta.
        return _http.HttpContext?.User.Claims.FirstOrDefault(c => c.Type == "User")?.Value?.Trim() is { Length: > 0 } nombre
            ? nombre : "un usuario";
    }

    private static string? Sumar(string? aviso, string otro)
    {
        // Sumar(null, "B") is "B"; Sumar("A", "B") is "A B".
        return string.IsNullOrEmpty(aviso) ? otro : aviso + " " + otro;
    }

    private string? UrlAvisos(string alias)
    {
        string? publica = _configuration["Settings:UrlPublicaApi"]?.Trim().TrimEnd('/');
        // A trailing slash is removed from the setting, and an alias " Demo " becomes "demo" at
        // the end of the path. With no public URL configured there is no address to show.
        return string.IsNullOrEmpty(publica) ? null : $"{publica}/webhooks/mercadopago/{alias.Trim().ToLowerInvariant()}";
    }

    private async Task ExigirSupervisorAsync(string alias)
    {
        // Shared by connecting, disconnecting and saving the rules.
        if (!await _sistemaConfig.EsUsuarioSupervisorAsync(alias))
        {
            throw new UnauthorizedAccessException("Sólo un supervisor puede conectar Mercado Pago.");
        }
    }

    // La orden la paga un cliente que no tiene usuario en la app: la referencia grabada al
    // armar el link es lo que le dice al cobro, cuando el aviso llega, de qué venta es y
    // quién hizo el pedido.
    private static string Referencia(int ticket, int usuario)
    {
        return $"CRMT:{ticket}:{usuario}";
    }

    /// <summary>
    /// La referencia de un link de saldo: la cuenta, el usuario y, si lo hay, el ticket.
    /// </summary>
    private static string ReferenciaSaldo(int cuenta, int usuario, int? ticket)
    {
        // Account 310, user 7 and ticket 1520 give CRMS:310:7:1520; without a ticket, CRMS:310:7.
        return ticket is int t ? $"CRMS:{cuenta}:{usuario}:{t}" : $"CRMS:{cuenta}:{usuario}";
    }

    /// <summary>Lee la referencia que arma <see cref="ReferenciaSaldo"/>.</summary>
    private static bool LeerReferenciaSaldo(string referencia, out int cuenta, out int usuario, out int? ticket)
    {
        cuenta = 0;
        usuario = 0;
        ticket = null;
        // A null reference reads as empty. A fourth part that is not a number is ignored rather
        // than rejected: CRMS:310:7:x gives account 310, user 7 and no ticket. It succeeds only
        // with a positive account and user.
        string[] partes = (referencia ?? string.Empty).Split(':');
        if (partes.Length < 3 || partes[0] != "CRMS"
            || !int.TryParse(partes[1], out cuenta) || !int.TryParse(partes[2], out usuario))
        {
            return false;
        }

        if (partes.Length > 3 && int.TryParse(partes[3], out int t))
        {
            ticket = t;
        }

        return cuenta > 0 && usuario > 0;
    }

    private static bool LeerReferencia(string referencia, out int ticket, out int usuario)
    {
        ticket = 0;
        usuario = 0;
        string[] partes = (referencia ?? string.Empty).Split(':');
        // Exactly three parts are required, and ticket and user must both be positive. CRMT:0:7 is
        // refused.
        return partes.Length == 3 && partes[0] == "CRMT"
            && int.TryParse(partes[1], out ticket)
            && int.TryParse(partes[2], out usuario)
            && ticket > 0 && usuario > 0;
    }

    private static string Recortar(string texto, int largo)
    {
        // At most largo characters, cut from the start: "abcdef" with 4 gives "abcd".
        return texto.Length <= largo ? texto : texto[..largo];
    }

    /// <summary>
    /// Cuánto se tolera entre lo que pagó y lo que se cotizó: el redondeo de Mercado
    /// Pago a centavos alcanza, una diferencia más grande es un error y no se mueve sola.
    /// </summary>
    private const decimal ToleranciaDelPago = 0.02m;

    /// <summary>
    /// " fa " becomes "FA"; null, empty or blank input gives null. It is internal, so other classes
    /// in this assembly can use it too.
    /// </summary>
    internal static string? Codigo(string? codigo)
    {
        return string.IsNullOrWhiteSpace(codigo) ? null : codigo.Trim().ToUpperInvariant();
    }
}
