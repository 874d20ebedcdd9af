/*
 * Checks run before saving a voucher. The stock and credit-limit checks both take the claves map
 * and the collection of confirmed entries, and numintModificando identifies the record being
 * edited. The stock and sale checks return a nullable confirmation DTO.
 */
using SabioAPI.Services.Consola.Executors;
using QuataTia.DTOs.Comprobantes;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.ComprobantesCon;

namespace SabioAPI.Services.Comprobantes;

public interface IAvisosPreviosGrabacionService
{
    Task<ConfirmacionRequeridaDTO?> ControlarStockAsync(string alias, string codigoComprobante, ComprobanteConfigDTO config, IReadOnlyList<RenglonControlStock> renglones, short deposito, int numintModificando, IReadOnlyDictionary<string, string> claves, IReadOnlyCollection<string> confirmados);

    /// <summary>
    /// calcularTotalEnPesos is an optional delegate, so the peso total can be computed only when
    /// the check asks for it.
    /// </summary>
    Task<ConfirmacionRequeridaDTO?> ControlarVentaAsync(string alias, GrabarVenComRequest request, Func<Task<decimal?>>? calcularTotalEnPesos = null);

    /// <summary>
    /// Unlike the other two checks, this one returns a ResultadoLimiteCredito rather than a
    /// nullable confirmation DTO.
    /// </summary>
    Task<ResultadoLimiteCredito> ControlarLimiteCreditoAsync(string alias, ComprobanteConfigDTO config, int cuenta, decimal totalEnPesos, int numintModificando, IReadOnlyDictionary<string, string> claves, IReadOnlyCollection<string> confirmados);
}
