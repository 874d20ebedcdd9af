using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Impuestos;

namespace SabioAPI.Services.Impuestos;

/// <summary>
/// Capa del módulo de Impuestos (port del servidor de RetencionesIIBB).
/// </summary>
public interface IImpuestosService
{
    /// <summary>
    /// Saldos de retenciones y percepciones del período.
    /// </summary>
    Task<ImpuestosPanelDTO> PanelAsync(DateTime desde, DateTime hasta, CancellationToken ct = default);

    /// <summary>
    /// Las obligaciones por año, mes, régimen, jurisdicción e impuesto. Si se
    /// pide contrastar con ARCA, consulta también ARCA.
    /// </summary>
    Task<ImpuestosObligacionesDTO> ObligacionesAsync(bool consultarArca, CancellationToken ct = default);

    /// <summary>
    /// Guarda las celdas editadas y devuelve la grilla ya releída.
    /// </summary>
    Task<ImpuestosObligacionesDTO> GuardarObligacionesAsync(List<ImpuestosObligacionDTO> filas, CancellationToken ct = default);

    /// <summary>
    /// Los últimos meses por régimen y lo generado para presentar.
    /// </summary>
    Task<ImpuestosPresentacionesDTO> PresentacionesAsync(int meses, CancellationToken ct = default);

    /// <summary>
    /// Genera el archivo del período pedido.
    /// </summary>
    Task<ImpuestosArchivoDTO> GenerarAsync(ImpuestosPeriodoRequestDTO pedido, CancellationToken ct = default);

    /// <summary>
    /// Marca o desmarca una celda. Guarda en la base y devuelve la respuesta de
    /// la celda.
    /// </summary>
    Task<ImpuestosCeldaRespuestaDTO> MarcarAsync(ImpuestosMarcarRequestDTO pedido, CancellationToken ct = default);

    /// <summary>
    /// Analiza un rechazo en detalle.
    /// </summary>
    Task<ImpuestosRechazoDTO> AnalizarRechazoAsync(ImpuestosRechazoRequestDTO pedido, CancellationToken ct = default);

    /// <summary>
    /// Las retenciones del período en una sola grilla.
    /// </summary>
    Task<ImpuestosRetencionesDTO> RetencionesAsync(DateTime desde, DateTime hasta, CancellationToken ct = default);

    /// <summary>
    /// El certificado de la retención.
    /// </summary>
    Task<ImpuestosCertificadoDTO> EmitirCertificadoAsync(int numint, ImpuestosCertificadoPedidoDTO pedido, CancellationToken ct = default);

    /// <summary>
    /// Las percepciones emitidas del período, hasta inclusive.
    /// </summary>
    Task<ImpuestosPercepcionesDTO> PercepcionesAsync(DateTime desde, DateTime hasta, CancellationToken ct = default);

    /// <summary>
    /// Las retenciones sufridas del período.
    /// </summary>
    Task<ImpuestosSufridasDTO> SufridasAsync(DateTime desde, DateTime hasta, CancellationToken ct = default);

    /// <summary>Los proveedores del período.</summary>
    Task<ImpuestosProveedoresDTO> ProveedoresAsync(DateTime desde, DateTime hasta, CancellationToken ct = default);

    /// <summary>Controla un proveedor por su cuenta corriente.</summary>
    Task<ImpuestosProveedorControlDTO> ControlarProveedorAsync(int ctaCte, CancellationToken ct = default);

    /// <summary>Constatación de un comprobante.</summary>
    Task<ImpuestosConstatacionDTO> ConstatarAsync(ImpuestosConstatarRequestDTO pedido, CancellationToken ct = default);

    /// <summary>
    /// Las alícuotas de los padrones.
    /// </summary>
    Task<ImpuestosPadronesDTO> PadronesAsync(CancellationToken ct = default);

    /// <summary>Consulta los padrones de un CUIT.</summary>
    Task<ImpuestosPadronConsultaDTO> ConsultarPadronAsync(string cuit, CancellationToken ct = default);

    /// <summary>
    /// Notificaciones SER/SIRE de ARCA, hasta inclusive.
    /// </summary>
    Task<ImpuestosComunicacionesDTO> ComunicacionesAsync(DateTime desde, DateTime hasta, CancellationToken ct = default);

    /// <summary>
    /// Conciliación de la declaración jurada de IIBB.
    /// </summary>
    Task<ImpuestosConciliacionDTO> ConciliarAsync(ImpuestosConciliarRequestDTO pedido, CancellationToken ct = default);

    /// <summary>
    /// Las conexiones a los servicios y la credencial de ARBA.
    /// </summary>
    Task<ImpuestosConexionesDTO> ConexionesAsync(CancellationToken ct = default);

    /// <summary>Prueba la autenticación y un recurso de datos del servicio pedido.</summary>
    Task<ImpuestosConexionRespuestaDTO> ProbarConexionAsync(string servicio, CancellationToken ct = default);

    /// <summary>
    /// Guarda las credenciales ARBA que carga la pantalla.
    /// </summary>
    Task<ResponseModelDTO> GuardarArbaAsync(ImpuestosArbaCredencialesDTO credenciales, CancellationToken ct = default);
}
