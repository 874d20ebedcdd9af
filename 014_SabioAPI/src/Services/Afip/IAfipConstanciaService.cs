using QuataTia.DTOs.Cuentas.ABM;

namespace SabioAPI.Services.Afip
{
    /// <summary>
    /// Consulta de la constancia de inscripción de una persona en AFIP/ARCA (padrón), por CUIT.
    /// </summary>
    public interface IAfipConstanciaService
    {
        Task<CuentaABMInscripcionAfipDTO> ConsultarPersonaAsync(string cuit, CancellationToken ct = default);
    }
}
