using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Impuestos;

/// <summary>
/// Obligación del calendario. Origen es la lista de donde sale, porque un renglón
/// queda sugerido por más de una señal y conviene mostrarlo una vez con la marca
/// de todas. Estado lo resuelve el panel cruzando con la tabla de períodos.
/// </summary>
public class ImpuestosObligacionDTO
{
    /// <summary>
    /// Clave identifies the obligation and matches Clave on the period rows and presentation rows.
    /// </summary>
    public string Clave { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public string Via { get; set; } = string.Empty;

    public bool PorApi { get; set; }

    /// <summary>Opción de exportación sugerida cuando la obligación tiene más de una.</summary>
    public int? Exportacion { get; set; }
    public string? ExportacionNombre { get; set; }

    /// <summary>
    /// Uno de los archivos que ofrece la exportación elegida cuando esa exportación se
    /// reparte en varios.
    /// </summary>
    public int? ExportacionArchivo { get; set; }

    /// <summary>Régimen de ARCA al que pertenecen las exportaciones que ofrece.</summary>
    public int? RegimenSire { get; set; }

    /// <summary>Régimen de ARCA que corresponde si Ganancias es de un productor minero.</summary>
    public int? RegimenSireMinero { get; set; }

    /// <summary>Día del mes en que vence, tomado de la presentación ya cargada.</summary>
    public int? DiaVence { get; set; }
    public List<string> Origen { get; set; } = new();
    /// <summary>
    /// Starts as "Sugerida" until the panel resolves it against the periods table.
    /// </summary>
    public string Estado { get; set; } = "Sugerida";

    /// <summary>
    /// Activity count over twelve periods, used to back a suggested obligation.
    /// </summary>
    public int Movimientos12 { get; set; }

    public string? Aviso { get; set; }

    /// <summary>
    /// Entidad, subentidad y modalidad de SINPS con que se controlan los CUITs del archivo; Sinpmes
    /// "on" limita los movimientos al período.
    /// </summary>
    public int? Sinpentidad { get; set; }
    public int? Sinpsubentidad { get; set; }
    public int? Sinpmodalidad { get; set; }
    public string? Sinpmes { get; set; }
}

public class ImpuestosObligacionesDTO : ResponseModelDTO
{
    public List<ImpuestosObligacionDTO> Filas { get; set; } = new();

    /// <summary>Las exportaciones que se ofrecen, porque conviene pedirlas de una sola vez.</summary>
    public List<ImpuestosOpcionDTO> Exportaciones { get; set; } = new();

    /// <summary>
    /// File options keyed by Exportacion, matching the ExportacionArchivo of each obligation.
    /// </summary>
    public List<ImpuestosArchivoOpcionDTO> Archivos { get; set; } = new();

    /// <summary>Las vías contra las que se presenta.</summary>
    public List<string> Vias { get; set; } = new();

    /// <summary>
    /// Regímenes de ARCA y su vigencia. Sale de la consulta porque cambian y esta no se toca.
    /// </summary>
    public string? RegimenesArca { get; set; }
    /// <summary>
    /// Notice about the ARCA regimes, shown alongside RegimenesArca.
    /// </summary>
    public string? AvisoArca { get; set; }
}

public class ImpuestosArchivoOpcionDTO
{
    public int Exportacion { get; set; }
    public int Numero { get; set; }
    public string Nombre { get; set; } = string.Empty;
}

public class ImpuestosEntradaDTO
{
    public string Key { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    /// <summary>
    /// Input type as a numeric code; Valor holds the entry as text whatever the type.
    /// </summary>
    public int Tipo { get; set; }
    public string? Valor { get; set; }
    public bool Opcional { get; set; }
}

public class ImpuestosOpcionDTO
{
    public string Valor { get; set; } = string.Empty;
    public string Texto { get; set; } = string.Empty;
}

/// <summary>
/// Encrucijadas que el usuario tiene que mirar antes de presentar, ordenadas.
/// Cada una con su sección, que el front abre al pedir la acción.
/// </summary>
public class ImpuestosPendienteDTO
{
    public string Titulo { get; set; } = string.Empty;
    public string Detalle { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to "info"; Accion defaults to "Ver" when nothing more specific applies.
    /// </summary>
    public string Severidad { get; set; } = "info";

    /// <summary>Sección donde se atiende.</summary>
    public string Seccion { get; set; } = string.Empty;

    public string Accion { get; set; } = "Ver";
}

/// <summary>
/// Una obligación y su estado en un período, para cuando el selector marca una fecha
/// y el panel tiene que decir en qué quedó cada una.
/// </summary>
public class ImpuestosObligacionPeriodoDTO
{
    public string Clave { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Via { get; set; } = string.Empty;
    /// <summary>
    /// Each period row starts as "SinGenerar" until a file is generated or marked.
    /// </summary>
    public string Estado { get; set; } = "SinGenerar";
    public bool PorApi { get; set; }
    public int? Cantidad { get; set; }
    public decimal? Importe { get; set; }
    public DateTime? Vence { get; set; }
}

public class ImpuestosContadoresDTO
{
    public int Presentaciones { get; set; }
    public int RetencionesSinCertificado { get; set; }
    public int ClientesNoFiguran { get; set; }
    public int PadronesVencidos { get; set; }
    public int ObligacionesSugeridas { get; set; }
}

public class ImpuestosPanelDTO : ResponseModelDTO
{
    public string Empresa { get; set; } = string.Empty;
    public string Ambiente { get; set; } = "Real";
    public string? Cuit { get; set; }
    public DateTime Desde { get; set; }
    public DateTime Hasta { get; set; }
    public decimal AIngresar { get; set; }
    public decimal Retenido { get; set; }
    public decimal Percibido { get; set; }
    public decimal Sufrido { get; set; }
    public int Presentadas { get; set; }
    public int Obligaciones { get; set; }
    public DateTime? VencePrimero { get; set; }
    public List<ImpuestosPendienteDTO> Pendientes { get; set; } = new();
    public List<ImpuestosObligacionPeriodoDTO> Filas { get; set; } = new();
    public ImpuestosContadoresDTO Contadores { get; set; } = new();
}

public class ImpuestosControlDTO
{
    public string Texto { get; set; } = string.Empty;
    public bool Ok { get; set; }
    public string? Detalle { get; set; }
}

/// <summary>
/// Estado de una presentación en un período.
/// </summary>
public class ImpuestosPresentacionCeldaDTO
{
    /// <summary>
    /// Periodo follows the order of ImpuestosPresentacionesDTO.Periodos, one cell per period.
    /// </summary>
    public string Periodo { get; set; } = string.Empty;
    public string Estado { get; set; } = "SinGenerar";
    public int? Cantidad { get; set; }
    public decimal? Importe { get; set; }
    public DateTime? Vence { get; set; }

    /// <summary>Archivo generado, para volver a bajarlo sin regenerar.</summary>
    public string? Archivo { get; set; }
    /// <summary>
    /// Row count and total of the stored file, kept so it can be checked without regenerating it.
    /// </summary>
    public int? FilasArchivo { get; set; }
    public decimal? TotalArchivo { get; set; }

    /// <summary>Codificación que tenía cuando se generó.</summary>
    public string? CodificacionArchivo { get; set; }
    public DateTime? GeneradoEl { get; set; }
    public DateTime? PresentadaEl { get; set; }
    public string? Constancia { get; set; }
    public string? Usuario { get; set; }

    public List<ImpuestosControlDTO> Controles { get; set; } = new();
}

public class ImpuestosPresentacionFilaDTO
{
    public string Clave { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;

    /// <summary>A qué vía de presentación corresponde, no el tipo de archivo que entrega.</summary>
    public string Via { get; set; } = string.Empty;
    public bool PorApi { get; set; }

    public string? Donde { get; set; }

    /// <summary>Una exportación del mismo sistema, identificada por su número.</summary>
    public int? Exportacion { get; set; }
    public string? ExportacionNombre { get; set; }
    public bool TieneExportacion { get; set; }
    public string? Enlace { get; set; }
    public List<ImpuestosEntradaDTO> Entradas { get; set; } = new();
    public List<ImpuestosPresentacionCeldaDTO> Celdas { get; set; } = new();
    public string? Codificacion { get; set; }
}

public class ImpuestosPresentacionesDTO : ResponseModelDTO
{
    /// <summary>Períodos en orden cronológico ascendente, mismo orden que las celdas.</summary>
    public List<string> Periodos { get; set; } = new();
    public List<ImpuestosPresentacionFilaDTO> Filas { get; set; } = new();
}

public class ImpuestosPeriodoRequestDTO
{
    public string Clave { get; set; } = string.Empty;

    public string Periodo { get; set; } = string.Empty;

    /// <summary>
    /// Extra filters by key, sent as text pairs.
    /// </summary>
    public Dictionary<string, string> Filtros { get; set; } = new();

    public string? Codificacion { get; set; }

    /// <summary>
    /// When true, the encoding given is kept for later generations of this obligation.
    /// </summary>
    public bool RecordarCodificacion { get; set; }
}

/// <summary>
/// Marcar una presentación como presentada o no.
/// </summary>
public class ImpuestosMarcarRequestDTO : ImpuestosPeriodoRequestDTO
{
    /// <summary>
    /// True marks the period as filed, with an optional receipt number; false clears the mark.
    /// </summary>
    public bool Presentada { get; set; }
    public string? Constancia { get; set; }
}

/// <summary>
/// El archivo de la celda en su presentación del momento, sin regenerarlo.
/// </summary>
public class ImpuestosArchivoDTO : ResponseModelDTO
{
    public string Nombre { get; set; } = string.Empty;
    public string ContentType { get; set; } = "text/plain";
    /// <summary>
    /// File bytes as Base64 text, so they travel inside JSON.
    /// </summary>
    public string ContenidoBase64 { get; set; } = string.Empty;
    public ImpuestosPresentacionCeldaDTO? Celda { get; set; }
}

/// <summary>
/// Respuesta de un generar: la celda del período con su archivo, controles, ruta y
/// tiempo, o el rechazo con el motivo y las líneas a corregir.
/// </summary>
public class ImpuestosCeldaRespuestaDTO : ResponseModelDTO
{
    public ImpuestosPresentacionCeldaDTO? Celda { get; set; }
}

public class ImpuestosConexionRespuestaDTO : ResponseModelDTO
{
    public ImpuestosConexionDTO? Conexion { get; set; }
}

/// <summary>
/// Comprobante que el organismo no le toma, guardado con su mensaje
/// para poder reconstruirlo o corregirlo desde el sistema sin salir a consola.
/// </summary>
public class ImpuestosRechazoRequestDTO : ImpuestosPeriodoRequestDTO
{
    public string Mensaje { get; set; } = string.Empty;
}

/// <summary>Un campo rechazado.</summary>
public class ImpuestosRechazoCampoDTO
{
    /// <summary>
    /// Desde and Hasta give the character positions of the rejected field inside the line.
    /// </summary>
    public int Desde { get; set; }
    public int Hasta { get; set; }
    public string Campo { get; set; } = string.Empty;
    public string Valor { get; set; } = string.Empty;

    /// <summary>Qué significaba el campo según el último plan de campos que bajó.</summary>
    public string? Aviso { get; set; }
}

public class ImpuestosRechazoDTO : ResponseModelDTO
{
    public string Resumen { get; set; } = string.Empty;
    /// <summary>
    /// Line of the file where the rejection was found; null when it could not be located.
    /// </summary>
    public int? Linea { get; set; }
    public string? TextoLinea { get; set; }
    public bool ParaSelrovik { get; set; }
    public List<ImpuestosRechazoCampoDTO> Campos { get; set; } = new();
}

public class ImpuestosPercepcionesDTO : ResponseModelDTO
{
    public int ClientesNoFiguran { get; set; }
    public List<ImpuestosRegimenTotalDTO> Totales { get; set; } = new();
    public List<ImpuestosPercepcionFilaDTO> Filas { get; set; } = new();
}

public class ImpuestosPercepcionFilaDTO
{
    public int Asiento { get; set; }
    public DateTime Fecha { get; set; }
    public string Compro { get; set; } = string.Empty;
    public string Nrocom { get; set; } = string.Empty;
    public string? Cuit { get; set; }
    public string Cliente { get; set; } = string.Empty;
    public int Impuesto { get; set; }
    public string ImpuestoNombre { get; set; } = string.Empty;
    public decimal Base { get; set; }
    public decimal Alicuota { get; set; }
    public decimal Percibido { get; set; }

    /// <summary>Qué dio la última consulta a AFIP: Fija, Padrón o SinAlicuota.</summary>
    public string AlicuotaOrigen { get; set; } = "Fija";

    /// <summary>Lo que AFIP devolvió para este CUIT, cuando difiere de la alícuota aplicada.</summary>
    public decimal? AlicuotaPadron { get; set; }
    public DateTime? PadronHasta { get; set; }
}

public class ImpuestosRetencionesDTO : ResponseModelDTO
{
    public int SinCertificado { get; set; }
    public List<ImpuestosRegimenTotalDTO> Totales { get; set; } = new();
    public List<ImpuestosRetencionFilaDTO> Filas { get; set; } = new();
}

public class ImpuestosRetencionFilaDTO
{
    public int Numint { get; set; }
    public int Asiento { get; set; }
    public DateTime Fecha { get; set; }

    /// <summary>Comprobante de compra: una liquidación de productores lleva 'L ', no 'A '.</summary>
    public string Compro { get; set; } = string.Empty;
    public string Nrocom { get; set; } = string.Empty;
    public string Proveedor { get; set; } = string.Empty;
    public string? Cuit { get; set; }
    public string ComproRetencion { get; set; } = string.Empty;
    public string Regimen { get; set; } = string.Empty;
    public string? Via { get; set; }
    public decimal Base { get; set; }
    public decimal Alicuota { get; set; }
    public decimal Retenido { get; set; }
    /// <summary>
    /// Minimo, YaRetenido and PagadoMes are the figures the withholding was computed from.
    /// </summary>
    public decimal Minimo { get; set; }
    public decimal YaRetenido { get; set; }
    public decimal PagadoMes { get; set; }
    public string? Constancia { get; set; }
    public decimal TotalPago { get; set; }

    /// <summary>Régimen de ARCA.</summary>
    public int? RegimenSire { get; set; }

    /// <summary>Número de certificado de origen, cuando no es del agente.</summary>
    public string? CertificadoNumero { get; set; }
    public string? CertificadoCodigo { get; set; }
    public DateTime? CertificadoFecha { get; set; }

    /// <summary>Descripción de la contribución, de la web de entidades del organismo.</summary>
    public string? CertificadoDetalle { get; set; }

    /// <summary>
    /// Both certificate fields start as "Propio".
    /// </summary>
    public string CertificadoTipo { get; set; } = "Propio";

    /// <summary>Antes de presentar: Importado, Construido, SinDato o Propio.</summary>
    public string CertificadoEstado { get; set; } = "Propio";
}

public class ImpuestosRegimenTotalDTO
{
    public string Clave { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;

    /// <summary>
    /// ISIB y GAN, cuya exportación separa por jurisdicción: el importe total no
    /// representa una presentación. El resto de los regímenes no llenan este campo.
    /// </summary>
    public string? Via { get; set; }
    /// <summary>
    /// Count and amount per regime; when Via is set, this total spans several jurisdictions.
    /// </summary>
    public int Cantidad { get; set; }
    public decimal Importe { get; set; }
}
