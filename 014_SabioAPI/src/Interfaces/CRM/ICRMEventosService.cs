/*
 * Contract for reading CRM events, either as a filtered list or one by id.
 */
using QuataTia.DTOs.CRM;

namespace SabioAPI.Interfaces.CRM;

public interface ICRMEventosService
{
    Task<List<EventoDTO>> ObtenerEventosAsync(FiltroEventosRequestDTO filtros);
    /// <summary>
    /// The return type is nullable, so callers must handle a null event.
    /// </summary>
    Task<EventoDTO?> ObtenerPorIdAsync(int id);
}
