using QuataTia.DTOs.RalbeTia;
using RalbeTia.Sdk.Events;

namespace SabioAPI.Services.Domain;

/// <summary>Carga de factura de proveedor con IA: extrae y devuelve el borrador.</summary>
public interface ICargaFacturaIAService
{
    /// <summary>
    /// Reads one supplier invoice from its raw bytes and file name, reporting progress through the
    /// emitter. LeerLoteAsync is the batch counterpart and returns one reading per file.
    /// </summary>
    Task<CargaFacturaLecturaDTO> LeerAsync(byte[] contenido, string nombreArchivo, string alias, string usuario, AgentEventEmitter emitter, CancellationToken ct);

    /// <summary>
    /// Lectura masiva de un lote: lee cada factura y devuelve una lectura por archivo.
    /// <paramref name="releer"/>=true indica una segunda pasada de lectura.
    /// </summary>
    Task<List<CargaFacturaLecturaDTO>> LeerLoteAsync(IReadOnlyList<(byte[] Contenido, string NombreArchivo)> archivos, string alias, string usuario, AgentEventEmitter emitter, CancellationToken ct, bool releer = false);

    /// <summary>Antes de imputar: localiza las órdenes/recepciones del proveedor.</summary>
    Task<CargaFacturaPreviewDTO> ImputarAsync(string alias, string usuario, AgentEventEmitter emitter, CancellationToken ct, int? origenNumero = null, int? asientoAsociado = null);

    /// <summary>
    /// Reglas que aplican a un (comprobante, cuenta) con su título y las descripciones de sus líneas.
    /// </summary>
    Task<CargaFacturaReglasDTO> ConsultarReglasAsync(string alias, string comproDestino, int cuenta, CancellationToken ct);

    /// <summary>
    /// Resuelve el alta de los proveedores pendientes de la factura leída.
    /// </summary>
    Task<CargaFacturaAltaProveedoresDTO> AltaProveedoresPendientesAsync(string alias, string usuario, AgentEventEmitter emitter, CancellationToken ct);
}
