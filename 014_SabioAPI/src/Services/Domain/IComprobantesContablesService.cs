using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.ComprobantesCon;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Servicio de comprobantes contables: grabado de cobros, pagos y asientos, y consulta del
/// comprobante grabado.
/// </summary>
public interface IComprobantesContablesService
{
    /// <summary>
    /// Recibe los datos capturados en el formulario web de cobros o pagos y los traslada al
    /// motor COM+ CobPag, que persiste el comprobante contable en la base heredada.
    /// </summary>
    Task<GrabarComprobanteContableResponseDTO> GrabarComprobanteContableAsync(ComprobanteContableRequestDTO dto);

    /// <summary>
    /// Graba un comprobante de venta (factura A/B/M, ND, NC) mediante el motor COM+.
    /// </summary>
    Task<GrabarVenComResponse> GrabarComprobanteVentaAsync(GrabarVenComRequest request);

    /// <summary>
    /// Valida las líneas de pantalla ANTES de invocar el motor COM+.
    /// Si alguna línea queda con anp &lt; 0 el comprobante no se graba.
    /// Devuelve el mensaje de error (vacío si todo está OK) y NO toca el stock.
    /// </summary>
    Task<string> ValidarLineasPantallaVenComAsync(GrabarVenComRequest request);

    /// <summary>
    /// Calcula el total general de la venta (solo lectura) y lo devuelve.
    /// Devuelve null si no se puede calcular.
    /// </summary>
    Task<decimal?> CalcularTotalVentaAsync(GrabarVenComRequest request);

    /// <summary>
    /// Calcula (solo lectura) el desglose del resumen de la venta.
    /// </summary>
    Task<ResumenVentaCalculado> CalcularResumenVentaAsync(GrabarVenComRequest request, SabioDbContext.SabioDbContext db);

    /// <summary>Equivalente al <see cref="GrabarComprobanteVentaAsync"/> trabajando sobre una transacción del contexto que llama.</summary>
    Task<GrabarVenComResponse> GrabarComprobanteVentaEnTransaccionAsync(GrabarVenComRequest request, SabioDbContext.SabioDbContext db, Func<int, Task>? antesDelCae = null);

    /// <summary>Reconstruye el asiento contable que generó un cobro/pago para mostrarlo en la grilla "Datos grabados a continuación". Devuelve null si no existe.</summary>
    Task<CobPagGrabadoResponseDTO?> ObtenerComprobanteContableGrabadoAsync(string codigoComprobante, int asiento);
}
