using QuataTia.DTOs.ComprobantesCon;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Read-model calculado de una venta: totales y percepciones aplicadas.
/// NO es un DTO (nombre explícitamente distinto a los DTOs de Responses).
/// </summary>
/// <param name="Neto">Suma de los totales netos de las líneas (antes de IVA/descuento/percepciones).</param>
/// <param name="Iva">Total de IVA de las líneas.</param>
/// <param name="Descuento">Total de descuentos de las líneas.</param>
/// <param name="Percepciones">Resultado del cálculo de percepciones IIBB.</param>
/// <param name="Total">Total de la venta.</param>
public sealed record ResumenVentaCalculado(
    decimal Neto,
    decimal Iva,
    decimal Descuento,
    CalcularPercepcionesResponse Percepciones,
    decimal Total);
