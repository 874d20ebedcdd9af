using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Planificacion;

namespace SabioAPI.Services.Faenas
{
    /// <summary>
    /// Servicio de lectura + UPSERT del tab de planificación semanal de la
    /// hacienda. Primer paso del writer; el controller `FaenasController` lo
    /// consume y la API cliente sigue el contrato del handoff.
    /// </summary>
    public interface IFaenasHaciendaService
    {
        /// <summary>
        /// Lista los rengñlones del plan de la semana `semana` (PK COD+HAC+SEMANA).
        /// Si la semana no tiene plan devuelve una lista vacía.
        /// </summary>
        Task<HaciendaResponseDTO> ObtenerAsync(int semana);

        /// <summary>
        /// Reemplaza el plan de la semana del <c>Semana</c> del request.
        /// Equivalente API del VFP <c>botGrabarHac</c> (Soft Delete preservando
        /// AS400 ANT + INSERT, ver gap planificacion-semanal.md §10.8).
        /// </summary>
        Task<FaenaAccionResponseDTO> GuardarAsync(HaciendaGuardarRequestDTO request);
    }
}
