using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.ComprobantesCon;
namespace QuataTia.DTOs.PlanFac;

// ---- Parámetros del PlanFac ----------------------------------------------------------------
// Lo que el operador define al abrir el proceso: filtros y datos de la pantalla. 0 = sin filtro.
public class PlanFacParametrosDTO
{
    /// <summary>
    /// Zone, activity and category filters; 0 disables each one.
    /// </summary>
    public int NZona { get; set; }
    public int NActivi { get; set; }
    public int NCatego { get; set; }
    public string Compro { get; set; } = "FAC";                           // la serie sobre la que se generan los comprobantes
    public short Boca { get; set; } = 1;
    /// <summary>
    /// With DiaFac 20 and DiaVen 1, issuing falls on day 20 of the billed month and the due date on
    /// day 1.
    /// </summary>
    public int DiaFac { get; set; } = 20;                                 // el día de emisión
    public int DiaVen { get; set; } = 1;                                  // el día de vencimiento
    public string TextoResumen { get; set; } = "PACK MELVAZA";
}

// Los filtros que el operador eligió en la pantalla, para que la vista previa y la facturación usen los mismos clientes.
public class PlanFacConsultarRequest
{
    public int AnoFac { get; set; }
    public int MesFac { get; set; }                                       // 1..12
    public int Cuenta { get; set; }                                       // 0 = todos
    public bool Todos { get; set; }
    public PlanFacParametrosDTO Parametros { get; set; } = new();

    // 0 = sin filtro.
    public int Catego { get; set; }
    public int Activi { get; set; }
    public int Zona { get; set; }
}

// El cliente al que se le factura el plan, solo lectura.
public class PlanFacClienteDTO
{
    public int Numint { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Cuit { get; set; } = string.Empty;                      // ya formateado
    public string Regiva { get; set; } = string.Empty;
    public string Catego { get; set; } = string.Empty;
    public string Activi { get; set; } = string.Empty;
    public string Zona { get; set; } = string.Empty;
    public string Letra { get; set; } = string.Empty;
    public decimal Saldo { get; set; }
    /// <summary>
    /// YaFacturado is what was already invoiced for the period, which lets the screen set it
    /// against Mensual, the full plan total.
    /// </summary>
    public decimal YaFacturado { get; set; }
    public decimal Mensual { get; set; }                                  // el total del plan
}

// Una línea del plan antes de generar: es lo que el operador puede retocar antes de confirmar.
public class PlanFacLineaDTO
{
    public string Codart { get; set; } = string.Empty;                    // el código
    public string Descri { get; set; } = string.Empty;                    // la descripción
    public decimal Cantid { get; set; }                                   // la cantidad
    public decimal Monto { get; set; }
    public decimal Iva { get; set; }
    public decimal Subtot { get; set; }
    /// <summary>
    /// Decimal keeps money and quantities exact, so Monto plus Iva adds up to Subtot without binary
    /// rounding.
    /// </summary>
    public bool Parado { get; set; }
    public short Cencos { get; set; }
    public string Nomcen { get; set; } = string.Empty;
}

// Los talonarios que el usuario puede elegir para emitir: la serie por punto de venta y letra, con su numeración.
public class PlanFacTalonarioDTO
{
    public short Numero { get; set; }
    public short Boca { get; set; }                                       // el punto de venta
    public int ProximoNumero { get; set; }
    public bool EsElectronica { get; set; }
    public bool EsFiscal { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Letra { get; set; } = string.Empty;
}

public class PlanFacConfigResponse : ResponseModelDTO
{
    // Las marcas del talonario de la serie.
    public bool EsPresupuesto { get; set; }
    public bool EsFiscal { get; set; }
    public bool EsElectronica { get; set; }
    public bool SeImprime { get; set; }

    // La caja con la que se imputa, su centro de costo y el depósito del que se descuenta el stock.
    public int TurnoCaja { get; set; }
    public short NroCaja { get; set; }
    public string NombreCaja { get; set; } = string.Empty;
    public bool CenCosGral { get; set; }
    public short Deposito { get; set; }

    public string DescripcionComprobante { get; set; } = string.Empty;   // el título de la pantalla
    public ComprobanteConfigDTO? Comprobante { get; set; }
    public PlanFacParametrosDTO Parametros { get; set; } = new();

    // Las opciones de los filtros de la pantalla.
    public List<FiltroOpcionDTO> Categorias { get; set; } = new();
    public List<FiltroOpcionDTO> Actividades { get; set; } = new();
    public List<FiltroOpcionDTO> Zonas { get; set; } = new();

    /// <summary>
    /// The most lines a voucher may carry; the plan's lines have to fit within it.
    /// </summary>
    public int LimiteLineas { get; set; }

    // Por qué falta configurar algo, para que la consola lo nombre.
    public string? MensajeBloqueo { get; set; }

    public bool SeEnviaMail { get; set; }
    public bool MailConfigurado { get; set; }
    public string MailRemitente { get; set; } = string.Empty;

    /// <summary>
    /// When not empty, mails go to this address instead of the client's own.
    /// </summary>
    public string MailRedirigidoA { get; set; } = string.Empty;

    /// <summary>
    /// The single flag the screen checks before allowing generation.
    /// </summary>
    public bool PuedeGenerar { get; set; }
    public List<PlanFacTalonarioDTO> Talonarios { get; set; } = new();
}

public class PlanFacConsultarResponse : ResponseModelDTO
{
    public List<PlanFacClienteDTO> Clientes { get; set; } = new();
    public decimal TotalMensual { get; set; }
    public DateTime FechaEmision { get; set; }
    public DateTime FechaVencimiento { get; set; }
    public string Obsolmedorn { get; set; } = string.Empty;
    public string Resumen { get; set; } = string.Empty;
}

// Las líneas del plan de un cliente, para mostrarle al operador antes de generar.
public class PlanFacArticulosResponse : ResponseModelDTO
{
    public int Cuenta { get; set; }
    public List<PlanFacLineaDTO> Lineas { get; set; } = new();
}

public class PlanFacGrabarArticulosRequest
{
    public int Cuenta { get; set; }
    public PlanFacParametrosDTO Parametros { get; set; } = new();
    public List<PlanFacLineaDTO> Lineas { get; set; } = new();
}

public class PlanFacGenerarRequest
{
    public int AnoFac { get; set; }
    public int MesFac { get; set; }                                       // 1..12
    public DateTime FechaEmision { get; set; }
    public DateTime FechaVencimiento { get; set; }
    public PlanFacParametrosDTO Parametros { get; set; } = new();
    /// <summary>
    /// Only the accounts listed here are invoiced; an empty list invoices none.
    /// </summary>
    public List<int> Cuentas { get; set; } = new();                       // los que el operador marcó
    public string Obsolmedorn { get; set; } = string.Empty;               // para todos los comprobantes
    public string Resumen { get; set; } = string.Empty;                   // para todos los comprobantes
    /// <summary>
    /// Defaults to true, so unless the caller clears it, accounts already invoiced for the period
    /// are skipped.
    /// </summary>
    public bool SoloPendientes { get; set; } = true;
    /// <summary>
    /// A percentage such as 10 for ten percent; 0 leaves amounts unchanged.
    /// </summary>
    public decimal PorcentajeAumento { get; set; }
    public int TurnoCaja { get; set; }
    /// <summary>
    /// When true, the run stops at the first failing client instead of carrying on.
    /// </summary>
    public bool DetenerAnteError { get; set; }

    public bool EnviarMails { get; set; }
}

// El reenvío del mail de un resumen cuya factura ya está grabada.
public class PlanFacReenviarMailRequest
{
    public int Asiento { get; set; }                                      // el número interno de la factura
    public int Cuenta { get; set; }
    /// <summary>
    /// Null leaves the address to the server.
    /// </summary>
    public string? Destinatario { get; set; }
    public bool ActualizarMailCuenta { get; set; }                        // el mail corregido vale para los resúmenes futuros
}

public class PlanFacReenviarMailResponse : ResponseModelDTO
{
    public string Destinatario { get; set; } = string.Empty;              // la dirección a la que salió
}

// Cuánto va del proceso.
public class PlanFacProgresoResponse : ResponseModelDTO
{
    public bool EnCurso { get; set; }
    public int Total { get; set; }
    /// <summary>
    /// Procesados counts the clients handled so far out of Total; the web can show a ratio such as
    /// 12 of 40 from these two numbers.
    /// </summary>
    public int Procesados { get; set; }
    public int Ok { get; set; }
    public int ConError { get; set; }
    public int Omitidos { get; set; }
    public int MailsEnviados { get; set; }
    public int SegundosTranscurridos { get; set; }
    public string ClienteActual { get; set; } = string.Empty;
}

// El resultado de un comprobante generado.
public class PlanFacComprobanteGeneradoDTO
{
    public int Cuenta { get; set; }
    public string NombreCliente { get; set; } = string.Empty;
    public int CantidadLineas { get; set; }
    public bool Success { get; set; }
    public int NumeroAsiento { get; set; }
    public string? Nrocom { get; set; }
    public string Letra { get; set; } = string.Empty;

    public decimal Total { get; set; }
    /// <summary>
    /// Cae and CaeVencimiento are only set when the electronic authorization came back.
    /// </summary>
    public string? Cae { get; set; }
    public DateTime? CaeVencimiento { get; set; }

    public string? Error { get; set; }

    /// <summary>
    /// The voucher was authorized but the record was not stored, so the two sides no longer match
    /// and the case has to be handled by hand.
    /// </summary>
    public bool CaeAutorizadoSinGrabar { get; set; }
    /// <summary>
    /// Whether the voucher exists is unknown; this is not the same as a failure, so the web should
    /// not simply retry it.
    /// </summary>
    public bool ResultadoIncierto { get; set; }

    // El resultado del envío por mail del comprobante.
    public bool MailEnviado { get; set; }
    public string? MailDestino { get; set; }
    public string? MailError { get; set; }

    /// <summary>
    /// The events exchanged with AFIP for this voucher, kept so they can be reviewed.
    /// </summary>
    public List<EventoAfipComprobanteDTO> EventosAfip { get; set; } = new();
}

// El resultado del proceso, por cliente.
public class PlanFacGenerarResponse : ResponseModelDTO
{
    public int ComprobantesOk { get; set; }
    public List<PlanFacComprobanteGeneradoDTO> Comprobantes { get; set; } = new();
    public int ComprobantesError { get; set; }
    public int Omitidos { get; set; }

    // El resumen del envío por mail de los comprobantes.
    public int MailsEnviados { get; set; }
    public int MailsConError { get; set; }
    /// <summary>
    /// Clients with no mail address are counted here, not in MailsConError.
    /// </summary>
    public int MailsSinDireccion { get; set; }

    /// <summary>
    /// Echoes the redirect address so the operator can see where mails really went.
    /// </summary>
    public string MailRedirigidoA { get; set; } = string.Empty;
}
