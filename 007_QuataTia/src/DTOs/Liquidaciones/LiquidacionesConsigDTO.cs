namespace QuataTia.DTOs.Liquidaciones;

/// <summary>
/// Pedido del panel de liquidaciones a consignación: el mismo que usa Sabio con los parámetros de Consulta.
/// Sin esos datos la respuesta no tiene sentido.
/// </summary>
public class LiquiConsigConsultaRequestDTO
{
    /// <summary>Período de las ventas.</summary>
    public DateTime Desde { get; set; }

    /// <summary>
    /// Upper bound of the sales period that starts at Desde.
    /// </summary>
    public DateTime Hasta { get; set; }

    /// <summary>Período de los remitos cuando no coincide con el de las ventas.</summary>
    public DateTime RemitosDesde { get; set; }

    /// <summary>IVA para la comisión. Null toma el de la empresa.</summary>
    public decimal? Iva { get; set; }

    /// <summary>
    /// Commission percentage requested for the settlement; the response reports the value actually
    /// used in ConsultaComision.
    /// </summary>
    public decimal Comision { get; set; }

    /// <summary>Lista de exclusión de Codafi de las ventas, ej. "REM".</summary>
    public string? ArticulosVenta { get; set; }

    /// <summary>Lista de exclusión de Codafi de los remitos, ej. "30,31,40,41,C".</summary>
    public string? ArticulosRemito { get; set; }

    /// <summary>Fechas para leer las percepciones.</summary>
    public DateTime? PercepcionesDesde { get; set; }

    /// <summary>
    /// Upper bound of the perception window; both bounds are nullable, so a request may leave the
    /// window unset.
    /// </summary>
    public DateTime? PercepcionesHasta { get; set; }

    /// <summary>Número de la liquidación en edición; sus remitos quedan incluidos.</summary>
    public int? EnLiquidacion { get; set; }

    /// <summary>
    /// Ventas marcadas en pantalla para NO incluir. Si viene informada, es la selección exacta que
    /// se envía a grabar: así la vista previa, la grabación y el ticket muestran lo mismo.
    /// Llega el asiento y el número de línea, que identifican cada renglón.
    /// </summary>
    public List<LiquiLineaVentaRefDTO> VentasExcluidas { get; set; } = [];

    /// <summary>Ventas marcadas a mano para sumarse aunque su remito no figure en los resultados.</summary>
    public List<LiquiLineaVentaRefDTO> VentasIncluidas { get; set; } = [];

    /// <summary>Remitos excluidos a mano por su número interno.</summary>
    public List<int> RemitosExcluidos { get; set; } = [];

    /// <summary>Todas las ventas del caso, sin separar las de Ralmevan (CasoDeUsoLiqui.CorrespondeAlCaso).</summary>
    public bool DesdeCeroKm { get; set; }
}

/// <summary>
/// Venta de la pasada uno, que una vez aplicados los remitos queda repartida en varias filas.
/// </summary>
public class LiquiVentaConsigDTO
{
    /// <summary>
    /// Asient together with Reglon identifies one sales row, the same pair the excluded and
    /// included references carry.
    /// </summary>
    public int Asient { get; set; }
    public short Reglon { get; set; }
    public string Compro { get; set; } = string.Empty;
    public string Nrocom { get; set; } = string.Empty;
    public string? NroRemito { get; set; }
    public DateTime? Fecha { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Articulo { get; set; } = string.Empty;
    public string Descri { get; set; } = string.Empty;
    public string Codafi { get; set; } = string.Empty;
    public decimal Preuni { get; set; }
    public decimal Neto { get; set; }
    public decimal Saldo { get; set; }
    /// <summary>
    /// Amount of this row still to settle once delivery notes are applied; a sale split across
    /// notes yields one row per portion.
    /// </summary>
    public decimal ALiquidar { get; set; }
    public decimal Cantidad { get; set; }
    /// <summary>
    /// Internal number of the delivery note applied to this row, matching Numint on the delivery
    /// note rows.
    /// </summary>
    public int RemitoAplicado { get; set; }
    public bool NoLiquida { get; set; }
    /// <summary>
    /// Marks a row that is one portion of a sale split across several delivery notes, so the same
    /// Asient and Reglon can appear more than once.
    /// </summary>
    public bool LineaPartida { get; set; }
    /// <summary>
    /// Tells whether the row enters the settlement after the on-screen exclusions and inclusions
    /// are applied.
    /// </summary>
    public bool Incluida { get; set; }
}

/// <summary>Un remito de la pasada dos, repetido por cada línea de la venta a la que se aplica.</summary>
public class LiquiRemitoConsigDTO
{
    /// <summary>
    /// Numint is repeated on every row, because one delivery note appears once per sale line it
    /// applies to; IdLinea tells those rows apart.
    /// </summary>
    public int Numint { get; set; }
    public int IdLinea { get; set; }
    public string Compro { get; set; } = string.Empty;
    public string Nrocom { get; set; } = string.Empty;
    public DateTime? Fecha { get; set; }
    public int Nocon { get; set; }
    public string Tipo { get; set; } = string.Empty;
    public string Codart { get; set; } = string.Empty;
    public string Descri { get; set; } = string.Empty;
    public decimal Cantid { get; set; }
    public decimal Preuni { get; set; }
    public decimal Neto { get; set; }
    public bool Liquida { get; set; }
    public bool NoLiquida { get; set; }
    /// <summary>
    /// Part of this delivery note still open for settlement after earlier applications.
    /// </summary>
    public decimal SaldoALiquidar { get; set; }
}

public class LiquiConsigTotalesDTO
{
    public decimal Vendido { get; set; }
    public decimal Remitado { get; set; }
    public decimal Comision { get; set; }
    /// <summary>
    /// PorcentajeComision is the rate applied; PorcentajeSugerido is kept separately so the screen
    /// can show both.
    /// </summary>
    public decimal PorcentajeComision { get; set; }
    public decimal PorcentajeSugerido { get; set; }
    /// <summary>
    /// Kilo totals for sales and delivery notes, kept apart from the money totals so quantities can
    /// be compared too.
    /// </summary>
    public decimal KilosVenta { get; set; }
    public decimal KilosRemito { get; set; }
}

/// <summary>Percepciones ya grabadas para el período de la consulta, para controlar contra lo presentado.</summary>
public class LiquiPercepcionesInformadasDTO
{
    public decimal Iibb { get; set; }
    public decimal IibbBase { get; set; }
    public decimal Municipal { get; set; }
    public decimal MunicipalBase { get; set; }
    /// <summary>
    /// Number of perception records summed into these totals.
    /// </summary>
    public int Cantidad { get; set; }
}

public class LiquiConsigConsultaResponseDTO : QuataTia.DTOs.DTOModels.ResponseModelDTO
{
    public List<LiquiVentaConsigDTO> Ventas { get; set; } = [];
    public List<LiquiRemitoConsigDTO> Remitos { get; set; } = [];
    public LiquiConsigTotalesDTO Totales { get; set; } = new();
    public LiquiPercepcionesInformadasDTO? Percepciones { get; set; }
    public List<string> Avisos { get; set; } = [];
    public string? PieVentas { get; set; }
    /// <summary>
    /// AccionesHabilitadas and PuedeLiquidar are separate flags, so actions can be enabled while
    /// settling is still blocked; MotivoNoLiquida then carries the reason.
    /// </summary>
    public bool AccionesHabilitadas { get; set; }
    public bool PuedeLiquidar { get; set; }
    public string? MotivoNoLiquida { get; set; }

    /// <summary>Título del cartel, al que se le pone el porcentaje igual que hace Sabio.</summary>
    public string? TituloMotivo { get; set; }

    /// <summary>Vuelve las casillas no editables, como cuando la pantalla llega desde Buscar.</summary>
    public bool ModoConsulta { get; set; }

    /// <summary>Valores efectivamente usados, para que la liquidación grabe lo mismo que se mostró.</summary>
    public DateTime? ConsultaDesde { get; set; }
    /// <summary>
    /// Effective bounds and commission are echoed back so that the later save request can send
    /// exactly what was previewed.
    /// </summary>
    public DateTime? ConsultaHasta { get; set; }
    public decimal? ConsultaComision { get; set; }
    public DateTime? ConsultaRemitosDesde { get; set; }
}

/// <summary>
/// Pedido del panel de liquidaciones sin consignación: el mismo que usa Sabio con los parámetros de Consulta.
/// </summary>
public class LiquiNoConsigConsultaRequestDTO
{
    /// <summary>Período de las ventas.</summary>
    public DateTime Desde { get; set; }

    public DateTime Hasta { get; set; }

    /// <summary>IVA con el que se vino descontando las compras. Null toma el de la empresa.</summary>
    public decimal? Iva { get; set; }

    /// <summary>
    /// Nullable sign parameter passed through as the screen sends it.
    /// </summary>
    public string? Signo { get; set; }

    /// <summary>Lista de códigos excluidos.</summary>
    public string? ExcluyeCodigos { get; set; }

    /// <summary>Códigos de corte excluidos.</summary>
    public string? ExcluyeCortes { get; set; }

    /// <summary>Fechas para leer las percepciones.</summary>
    public DateTime? PercepcionesDesde { get; set; }

    public DateTime? PercepcionesHasta { get; set; }

    /// <summary>Número de la liquidación en edición; sus compras base quedan incluidas.</summary>
    public int? EnLiquidacion { get; set; }
}

/// <summary>
/// Venta de una liquidación sin consignación: una fila por renglón facturado a un surtido, con la
/// compra que le corresponde. Un artículo de varias compras sale partido en varias filas.
/// </summary>
public class LiquiVentaNoConsigDTO
{
    public int Asient { get; set; }
    public short Reglon { get; set; }
    public string Compro { get; set; } = string.Empty;
    public string Nrocom { get; set; } = string.Empty;
    public DateTime? Fecha { get; set; }
    public string Codart { get; set; } = string.Empty;
    public string Producto { get; set; } = string.Empty;
    public string Codafi { get; set; } = string.Empty;
    public decimal Cantid { get; set; }
    public decimal Neto { get; set; }
    /// <summary>
    /// Factor and Comision per row; Liquida is the amount owed on this row after commission.
    /// </summary>
    public decimal Factor { get; set; }
    public decimal Comision { get; set; }
    public decimal Liquida { get; set; }
    public short Lista { get; set; }
}

public class LiquiNoConsigTotalesDTO
{
    public decimal Vendido { get; set; }
    public decimal Comision { get; set; }
    public decimal Liquidar { get; set; }
    public decimal PorcentajeComision { get; set; }
}

public class LiquiNoConsigConsultaResponseDTO : QuataTia.DTOs.DTOModels.ResponseModelDTO
{
    public List<LiquiVentaNoConsigDTO> Ventas { get; set; } = [];
    public LiquiNoConsigTotalesDTO Totales { get; set; } = new();
    public LiquiPercepcionesInformadasDTO? Percepciones { get; set; }
    public List<string> Avisos { get; set; } = [];
    public bool AccionesHabilitadas { get; set; }
    public bool PuedeLiquidar { get; set; }
    public string? MotivoNoLiquida { get; set; }

    /// <summary>
    /// Document type this settlement would issue, filled in even when settling is not allowed.
    /// </summary>
    public string ComprobanteAEmitir { get; set; } = string.Empty;

    /// <summary>Vuelve las casillas no editables, como cuando la pantalla llega desde Buscar.</summary>
    public bool ModoConsulta { get; set; }
}

/// <summary>Una liquidación grabada, como viene del diálogo de liquidaciones grabadas.</summary>
public class LiquiGrabadaDTO
{
    /// <summary>
    /// Entry number of the saved settlement, the value that later goes into EnLiquidacion to edit
    /// it.
    /// </summary>
    public int Asient { get; set; }

    /// <summary>Fecha de carga.</summary>
    public DateTime Fecha { get; set; }
    public string Compro { get; set; } = string.Empty;
    public string Nrocom { get; set; } = string.Empty;
    public string Observ { get; set; } = string.Empty;
}

public class LiquiGrabadasResponseDTO : QuataTia.DTOs.DTOModels.ResponseModelDTO
{
    public List<LiquiGrabadaDTO> Liquidaciones { get; set; } = [];
}

/// <summary>
/// Los datos de la liquidación que Sabio agrega con LiquiLiquidarDatos antes de grabar:
/// el comprobante que se emite y los superdatos, que en ARCA viajan como opcionales de la factura.
/// </summary>
public class LiquiLiquidarDatosDTO
{
    /// <summary>Fecha de grabado de la LI o LE; null usa la de hoy.</summary>
    public DateTime? Fecha { get; set; }

    /// <summary>Número cuando el comprobante se emite a mano; null lo asigna el transportador.</summary>
    public string? Numero { get; set; }

    /// <summary>
    /// Clave para no grabar dos veces la misma liquidación. La genera el front al abrir cada
    /// liquidación y se reutiliza en todos sus reintentos: así, si algo se corta y se vuelve a apretar
    /// Liquidar, no se crea el comprobante dos veces.
    /// </summary>
    public string? IdempotencyKey { get; set; }

    /// <summary>
    /// Total vendido que el operador vio en pantalla. El back lo recalcula antes de grabar y, si no
    /// coincide con lo que el front conoce, no emite: una venta cargada o retocada con la pantalla
    /// abierta cambiaría lo que se cobra sin que ninguna cuenta cierre.
    /// </summary>
    public decimal VendidoVisto { get; set; }

    /// <summary>Comisión que el operador vio en pantalla, con la misma defensa que el vendido.</summary>
    public decimal ComisionVista { get; set; }
}

/// <summary>
/// Carries the full query parameters plus the save data, so the save recomputes from the same
/// filters that produced the preview.
/// </summary>
public class LiquiConsigLiquidarRequestDTO : LiquiConsigConsultaRequestDTO
{
    /// <summary>
    /// Always instantiated, so a body without this object reaches the back with zero totals seen
    /// instead of a null reference.
    /// </summary>
    public LiquiLiquidarDatosDTO Liquidar { get; set; } = new();
}

public class LiquiNoConsigLiquidarRequestDTO : LiquiNoConsigConsultaRequestDTO
{
    /// <summary>
    /// Same rule as the consignment save: query filters plus save data in one request.
    /// </summary>
    public LiquiLiquidarDatosDTO Liquidar { get; set; } = new();
}

/// <summary>
/// Vista previa de una liquidación: el acumulado que va a quedar en la LI o la LE, antes de
/// grabarla y sin tocar nada. Sabe de una liquidación consignada y de una sin consignación,
/// así que el cálculo lo hace el backend y el front no suma nada de su cosecha.
/// </summary>
public class LiquiPrevisualizacionDTO : QuataTia.DTOs.DTOModels.ResponseModelDTO
{
    /// <summary>Título tal cual lo pone Sabio: "Liquidación N° X (consignación)" o sin consignación.</summary>
    public string Titulo { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }

    /// <summary>Comprobante que se emitiría: LI o LE.</summary>
    public string Comprobante { get; set; } = string.Empty;
    public string Numero { get; set; } = string.Empty;

    /// <summary>False cuando la numeración la asigna el transportador.</summary>
    public bool NumeroEditable { get; set; }
    public decimal Neto { get; set; }
    public decimal Iva { get; set; }
    public decimal Comision { get; set; }
    public decimal RetencionIibb { get; set; }
    public decimal RetencionIibbAlicuota { get; set; }
    /// <summary>
    /// Each Muestra flag decides whether its amount line is shown, so a zero amount can still be
    /// displayed or hidden on purpose.
    /// </summary>
    public bool MuestraRetencionIibb { get; set; }
    public decimal PercepcionIibbVentas { get; set; }
    public bool MuestraPercepcionIibb { get; set; }
    public decimal PercepcionMunicipalVentas { get; set; }
    public bool MuestraPercepcionMunicipal { get; set; }
    public decimal Total { get; set; }
    public List<string> Leyendas { get; set; } = [];
}

/// <summary>Resultado de grabar una liquidación y mandarla a ARCA.</summary>
public class LiquiGrabacionResponseDTO : QuataTia.DTOs.DTOModels.ResponseModelDTO
{
    public int Asiento { get; set; }
    public string Compro { get; set; } = string.Empty;
    public string Nrocom { get; set; } = string.Empty;
    public decimal Total { get; set; }
    /// <summary>
    /// Authorization code returned by ARCA; null when none came back, for example when the result
    /// is uncertain.
    /// </summary>
    public string? Cae { get; set; }
    /// <summary>
    /// Null when no print decision was made; PreguntaSiImprime asks the operator instead.
    /// </summary>
    public bool? SeImprime { get; set; }
    public bool PreguntaSiImprime { get; set; }

    /// <summary>ARCA no respondió del todo: puede o no haberse emitido y hay que mirarlo en AFIP.</summary>
    public bool ResultadoIncierto { get; set; }
}
