/*
 * Declares list, read, results, save and delete calls for records keyed by int numero, plus a
 * separate list, save and delete set for tipos de desposte keyed by int id; every write returns
 * FaenaAccionResponseDTO.
 */
using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Costeo;

namespace SabioAPI.Services.Faenas
{
    public interface IFaenasGestionHaciendaService
    {
        Task<FaenasGestionListadoResponseDTO> ListarAsync(FaenasGestionFiltrosDTO filtros);
        Task<FaenasGestionDetalleResponseDTO> ObtenerAsync(int numero);
        Task<HaciendaResultadosResponseDTO> ObtenerResultadosAsync(int numero);
        Task<FaenaAccionResponseDTO> GuardarAsync(HaciendaCargaGuardarRequestDTO request);
        Task<FaenaAccionResponseDTO> EliminarAsync(int numero);
        Task<HaciendaTipoDesposteListadoResponseDTO> ListarTiposDesposteAsync();
        Task<FaenaAccionResponseDTO> GuardarTipoDesposteAsync(HaciendaTipoDesposteDTO request);
        Task<FaenaAccionResponseDTO> EliminarTipoDesposteAsync(int id);
    }
}
