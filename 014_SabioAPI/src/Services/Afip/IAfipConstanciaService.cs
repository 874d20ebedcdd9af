/*
 * Contract that takes a CUIT string and returns its CuentaABMInscripcionAfipDTO.
 */
using QuataTia.DTOs.Cuentas.ABM;

namespace SabioAPI.Services.Afip
{
    public interface IAfipConstanciaService
    {
        Task<CuentaABMInscripcionAfipDTO> ConsultarPersonaAsync(string cuit, CancellationToken ct = default);
    }
}
