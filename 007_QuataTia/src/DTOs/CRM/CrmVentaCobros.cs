namespace QuataTia.DTOs.CRM;

/// <summary>
/// Cómo se conectó Mercado Pago: lo que ya se guardó, sin el token. Lo que llega del panel para cambiarlo
/// va por <see cref="CrmMercadoPagoConectarDTO"/>.
/// </summary>
public class CrmMercadoPagoEstadoDTO
{
    /// <summary>
    /// Whether Mercado Pago payments are turned on.
    /// </summary>
    public bool Habilitado { get; set; }
    public bool Conectado { get; set; }
    /// <summary>
    /// The Mercado Pago user the account is linked to.
    /// </summary>
    public string? Usuario { get; set; }
    public DateTime? ConectadaEl { get; set; }
    /// <summary>
    /// Whether Mercado Pago notifications are set up.
    /// </summary>
    public bool ConAvisos { get; set; }
    /// <summary>Dónde mandar los avisos de MP. Vacío si no hay nada conectado.</summary>
    public string? UrlAvisos { get; set; }
    /// <summary>Si el usuario puede cambiar esta configuración.</summary>
    public bool PuedeEditar { get; set; }
    /// <summary>
    /// Whether receipts are issued automatically once a payment arrives.
    /// </summary>
    public bool Factura { get; set; }
    public bool ConApp { get; set; }

    /// <summary>
    /// Si se conectó por la app.
    /// </summary>
    public bool PorLaApp { get; set; }
    /// <summary>Hasta cuándo sigue valiendo.</summary>
    public DateTime? Vence { get; set; }
}

/// <summary>
/// Lo que manda el panel para guardar la conexión. El access token nunca vuelve a salir del servidor.
/// </summary>
public class CrmMercadoPagoConectarDTO
{
    /// <summary>
    /// Write-only: CrmMercadoPagoEstadoDTO has no token field, so it is never sent back.
    /// </summary>
    public string? AccessToken { get; set; }
    /// <summary>
    /// The key notifications are checked against.
    /// </summary>
    public string? ClaveAvisos { get; set; }
}

/// <summary>
/// El pedido para conectar por la app.
/// </summary>
public class CrmMercadoPagoConectarAppDTO
{
    /// <summary>
    /// Dónde seguir después de la autorización.
    /// </summary>
    public string? Volver { get; set; }
}

/// <summary>El enlace para abrir.</summary>
public class CrmMercadoPagoUrlDTO
{
    /// <summary>
    /// The link the panel has to open.
    /// </summary>
    public string Url { get; set; } = string.Empty;
}

/// <summary>
/// Data signed by the server to tie a connection back to a user. Momento and Firma are filled by
/// the server and checked by it.
/// </summary>
public class CrmMercadoPagoAnotarDTO
{
    public long Usuario { get; set; }
    public string? Servidor { get; set; }
    public long Momento { get; set; }
    public string? Firma { get; set; }
}

/// <summary>
/// El código de confirmación que vuelve de Mercado Pago.
/// </summary>
public class CrmMercadoPagoConfirmarDTO
{
    /// <summary>
    /// The authorization code that gets exchanged on the server.
    /// </summary>
    public string? Codigo { get; set; }
}

/// <summary>El mensaje del pedido.</summary>
public class CrmLinkPagoPedidoDTO
{
    /// <summary>
    /// An optional message to send along with the link.
    /// </summary>
    public string? Mensaje { get; set; }
}

/// <summary>Lo que se mandó: el enlace que se armó y si se pudo avisar.</summary>
public class CrmLinkPagoResultadoDTO
{
    /// <summary>
    /// The link already built; Vence is the end of its HorasLink window.
    /// </summary>
    public string Url { get; set; } = string.Empty;
    public decimal Importe { get; set; }
    public DateTime Vence { get; set; }
    public bool Enviado { get; set; }
    public string? Aviso { get; set; }
}

/// <summary>Cómo se cierra una venta.</summary>
public class CrmCobrosReglasDTO
{
    /// <summary>De qué tipo sale el comprobante a partir de una consulta de venta.</summary>
    public string? ComprobanteFactura { get; set; }

    /// <summary>La cuenta donde cae lo que depositó el que paga por transferencia.</summary>
    public short? CuentaBancaria { get; set; }

    /// <summary>Cuántas horas vale el enlace.</summary>
    public int HorasLink { get; set; } = 48;

    /// <summary>
    /// De qué tipo sale el recibo cuando se confirma el cobro.
    /// </summary>
    public string? ComprobanteRecibo { get; set; }

    /// <summary>Con qué caja se confirma el cobro.</summary>
    public short? Caja { get; set; }

    /// <summary>
    /// La cuenta donde cae la transferencia.
    /// </summary>
    public short? CuentaTransferencias { get; set; }

    /// <summary>
    /// El alias de la cuenta que recibe las transferencias.
    /// </summary>
    public string? AliasTransferencias { get; set; }

    /// <summary>
    /// Si se carga el recibo sin esperar a nadie. Por defecto está apagado: el recibo lo confirma el que atiende.
    /// </summary>
    public bool FacturarSola { get; set; }
}

/// <summary>
/// Las reglas con que se arman las cotizaciones de venta.
/// </summary>
public class CrmVentasReglasDTO
{
    /// <summary>
    /// Con qué comprobante se cotiza.
    /// </summary>
    public string? ComprobanteCotizacion { get; set; }

    /// <summary>La lista de precios que se usa.</summary>
    public short? Lista { get; set; }

    public short? Deposito { get; set; }

    public short? FormaPago { get; set; }

    /// <summary>Cuántos días vale lo que se cotiza.</summary>
    public int? DiasValidez { get; set; }

    public string? Etiqueta { get; set; }

    public bool SoloTienda { get; set; }
}

/// <summary>Una opción para armar las reglas: Clave es la que se guarda, Texto la que se muestra.</summary>
public class CrmCobrosOpcionDTO
{
    public string Clave { get; set; } = string.Empty;
    /// <summary>
    /// Texto is only for display; Clave is what gets stored in the rules.
    /// </summary>
    public string Texto { get; set; } = string.Empty;

    public string? Detalle { get; set; }
}

/// <summary>Las reglas y las opciones que el cliente tiene dadas de alta para elegirlas.</summary>
public class CrmCobrosAjustesDTO
{
    public CrmCobrosReglasDTO Reglas { get; set; } = new();
    public List<CrmCobrosOpcionDTO> ComprobantesVenta { get; set; } = [];
    public List<CrmCobrosOpcionDTO> CuentasBancarias { get; set; } = [];
    public List<CrmCobrosOpcionDTO> ComprobantesCobro { get; set; } = [];
    public List<CrmCobrosOpcionDTO> Cajas { get; set; } = [];
}

/// <summary>Para cargar el recibo a mano.</summary>
public class CrmFacturarPedidoDTO
{
    /// <summary>
    /// An optional message for the contact.
    /// </summary>
    public string? Mensaje { get; set; }
}

/// <summary>
/// Lo que volvió del que factura.
/// </summary>
public class CrmFacturaResultadoDTO
{
    /// <summary>
    /// The voucher that was issued.
    /// </summary>
    public string Comprobante { get; set; } = string.Empty;

    /// <summary>La factura fiscal, con su CAE.</summary>
    public string? Cae { get; set; }

    /// <summary>El recibo, si se hizo.</summary>
    public string? Recibo { get; set; }

    /// <summary>El cobro venía registrado de antes.</summary>
    public bool YaEstaba { get; set; }

    /// <summary>Si el mensaje con el resumen se alcanzó a mandar.</summary>
    public bool Enviado { get; set; }

    /// <summary>Por qué no se mandó, para el operador.</summary>
    public string? Aviso { get; set; }

    /// <summary>El ticket que el embudo movió a la etapa de venta.</summary>
    public CrmVentaTicketDTO? Venta { get; set; }
}

/// <summary>El saldo de la cuenta y si se le puede cobrar.</summary>
public class CrmSaldoCuentaDTO
{
    /// <summary>La cuenta y su nombre.</summary>
    public int Cuenta { get; set; }
    public string Nombre { get; set; } = string.Empty;
    /// <summary>El saldo con la deuda vencida al día de hoy.</summary>
    public decimal Vencido { get; set; }
    /// <summary>
    /// The whole balance, counting debt that is not due yet.
    /// </summary>
    public decimal Total { get; set; }
    /// <summary>Los comprobantes vencidos.</summary>
    public List<CrmSaldoComprobanteDTO> Vencidos { get; set; } = [];
    /// <summary>
    /// Whether a charge can be sent for this balance.
    /// </summary>
    public bool PuedeCobrar { get; set; }
}

/// <summary>
/// A voucher with an outstanding balance. Vence is null when it has no due date.
/// </summary>
public class CrmSaldoComprobanteDTO
{
    public DateTime Fecha { get; set; }
    public DateTime? Vence { get; set; }
    public decimal Saldo { get; set; }
    public string Comprobante { get; set; } = string.Empty;
}

/// <summary>Para mandar el link del saldo. El mensaje lo arma el servicio.</summary>
public class CrmLinkSaldoPedidoDTO
{
    /// <summary>
    /// The ticket the link belongs to, if there is one.
    /// </summary>
    public int? Ticket { get; set; }
    /// <summary>Sin él, va la cuenta entera.</summary>
    public decimal? Importe { get; set; }
}

/// <summary>
/// Un cobro, por Mercado Pago o por transferencia.
/// </summary>
public class CrmCobroDTO
{
    /// <summary>
    /// The allowed values for Medio; any other text will not match either one.
    /// </summary>
    public const string MedioMercadoPago = "mercadopago";
    public const string MedioTransferencia = "transferencia";

    /// <summary>
    /// The charge's id inside the CRM, not the one from Mercado Pago.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Referencia { get; set; } = string.Empty;
    /// <summary>
    /// True when the charge is for the account balance and not for one sale.
    /// </summary>
    public bool EsSaldo { get; set; }
    public int? Venta { get; set; }
    public int Cuenta { get; set; }
    public string CuentaNombre { get; set; } = string.Empty;
    public string Titulo { get; set; } = string.Empty;
    public decimal Importe { get; set; }

    public DateTime Creado { get; set; }
    public DateTime Vence { get; set; }

    /// <summary>
    /// Free text; this type does not limit what it can hold.
    /// </summary>
    public string Estado { get; set; } = string.Empty;

    /// <summary>Por qué medio se cobra.</summary>
    public string Medio { get; set; } = MedioMercadoPago;

    /// <summary>El id de MP. Null antes de que responda la preferencia.</summary>
    public string? PagoId { get; set; }

    /// <summary>El ticket al que pertenece el cobro, si lo hay.</summary>
    public int? Ticket { get; set; }

    /// <summary>Lo pagado y cuándo.</summary>
    public decimal? Pagado { get; set; }
    public DateTime? PagadoEl { get; set; }

    /// <summary>El número del comprobante de cobro, si el recibo quedó hecho.</summary>
    public string? Recibo { get; set; }

    /// <summary>La factura fiscal con su CAE.</summary>
    public string? Factura { get; set; }

    /// <summary>
    /// Por qué no quedó el recibo cuando el pago se confirmó igual.
    /// </summary>
    public string? Problema { get; set; }

    /// <summary>El ID de operación de la transferencia.</summary>
    public string? Operacion { get; set; }

    /// <summary>
    /// A reference number for detail, when there is one.
    /// </summary>
    public int? Detalle { get; set; }

    /// <summary>La imagen del comprobante de la transferencia.</summary>
    public string? ImagenUrl { get; set; }

    /// <summary>Lo que se pudo leer de esa imagen.</summary>
    public CrmTransferenciaLeidaDTO? Leido { get; set; }

    /// <summary>Los puntos revisados en la imagen y lo que se encontró en cada uno.</summary>
    public List<CrmCobroChequeoDTO> Chequeos { get; set; } = [];

    /// <summary>
    /// Marked when an agent turns down the transfer.
    /// </summary>
    public bool Rechazado { get; set; }

    public string? RevisadoPor { get; set; }
}

/// <summary>
/// Los puntos revisados en la imagen y lo que se encontró en cada uno.
/// </summary>
public class CrmCobroChequeoDTO
{
    /// <summary>
    /// What was checked, what was read, and what was expected; Ok says whether they agree.
    /// </summary>
    public string Que { get; set; } = string.Empty;
    public string Leido { get; set; } = string.Empty;
    public string Esperado { get; set; } = string.Empty;
    public bool Ok { get; set; }
}

/// <summary>
/// Lo que se pudo sacar de la imagen de la transferencia.
/// </summary>
/// <remarks>
/// Los campos van opcionales a propósito: cada banco pone el dato en un lugar
/// distinto y una captura recortada puede no traerlos todos.
/// </remarks>
public class CrmTransferenciaLeidaDTO
{
    /// <summary>true si efectivamente era la imagen de una transferencia entre cuentas.</summary>
    public bool EsTransferencia { get; set; }
    /// <summary>
    /// The date and time are kept just as they were read, as text, because each bank writes them
    /// its own way.
    /// </summary>
    public decimal? Importe { get; set; }
    public string? Fecha { get; set; }
    public string? Hora { get; set; }
    /// <summary>El ID de operacion: es el que sale igual en las dos puntas.</summary>
    public string? Operacion { get; set; }
    public string? OrigenNombre { get; set; }
    public string? OrigenCuit { get; set; }
    public string? DestinoNombre { get; set; }
    public string? DestinoAlias { get; set; }
    public string? DestinoCbu { get; set; }
    public string? Banco { get; set; }
}

/// <summary>
/// La revisión de una transferencia por un agente.
/// </summary>
public class CrmTransferenciaRevisionDTO
{
    /// <summary>
    /// The agent saw the transfer and accepts it.
    /// </summary>
    public bool Vista { get; set; }

    /// <summary>
    /// Ask the contact for another receipt image.
    /// </summary>
    public bool PedirOtro { get; set; }
}

/// <summary>La lista de cobros.</summary>
public class CrmCobrosListaDTO
{
    public List<CrmCobroDTO> Cobros { get; set; } = [];

    /// <summary>Si los recibos se hacen solos.</summary>
    public bool Factura { get; set; }
}

/// <summary>
/// Algo de la misma agenda para reescribirle a un contacto: un cliente con su teléfono,
/// o una persona que ya figura escrita en el ticket.
/// </summary>
public class CuentaAgendaItemDTO
{
    public CuentaAgendaItemDTO() { }

    public CuentaAgendaItemDTO(int numint, string nombre, string? cuit, int? tipo, string? tipoNombre, string? movil)
    {
        Numint = numint; Nombre = nombre; Cuit = cuit; Tipo = tipo ?? 0; TipoNombre = tipoNombre; Movil = movil;
    }

    /// <summary>
    /// Numint is the account number; for EsContacto items it may point to no account at all.
    /// </summary>
    public string Nombre { get; set; } = string.Empty;
    public int Numint { get; set; }
    public string? Cuit { get; set; }
    /// <summary>El nombre del tipo de cuenta ("Cliente" / "Proveedor").</summary>
    public string? TipoNombre { get; set; }
    public int Tipo { get; set; }
    public string? Movil { get; set; }

    /// <summary>
    /// La persona del ticket que todavía no está en la cuenta.
    /// </summary>
    public bool EsContacto { get; set; }

    /// <summary>
    /// La empresa a la que pertenece, si es otra cuenta.
    /// </summary>
    public int? EmpresaNumint { get; set; }
    public string? EmpresaNombre { get; set; }
}
