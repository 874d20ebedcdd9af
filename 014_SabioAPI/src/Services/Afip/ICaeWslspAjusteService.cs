/*
 * Contract with two calls of identical shape, ValidarAsync and AjustarAsync, each taking alias,
 * asient and testing and returning the same response DTO.
 */
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

namespace SabioAPI.Services.Afip;

public interface ICaeWslspAjusteService
{
  Task<ConsultaComprobanteAjustarLiqResponseDTO> ValidarAsync(string alias, int asient, bool testing, CancellationToken ct = default);

  Task<ConsultaComprobanteAjustarLiqResponseDTO> AjustarAsync(string alias, int asient, bool testing, CancellationToken ct = default);
}
