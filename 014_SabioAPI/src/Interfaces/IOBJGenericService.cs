/*
 * Declares a generic data service that picks each entity by its name as a string rather than by a
 * compile-time type, with ids and payloads passed as object.
 */
using QuataTia.DTOs.OBJ;

namespace SabioAPI.Interfaces;

public interface IOBJGenericService
{
    Task<OBJGenericResponseDTO<object>> GetAllAsync(string entityName);
    Task<OBJGenericResponseDTO<object>> GetAllAsync(string entityName, int page, int pageSize, string? searchQuery = null);
    Task<OBJGenericResponseDTO<object>> ConsultarAsync(string entityName, OBJConsultaRequestDTO request);
    Task<OBJGenericResponseDTO<object>> GetByIdAsync(string entityName, object id);
    /// <summary>
    /// Writes report only success or failure as a bool, with no error detail.
    /// </summary>
    Task<bool> CreateAsync(string entityName, object entity);
    Task<bool> UpdateAsync(string entityName, object id, object entity);
    Task<bool> DeleteAsync(string entityName, object id);

    /// <summary>Lupa genérica con tope de filas.</summary>
    Task<OBJOpcionesResponseDTO> OpcionesAsync(string entityName, string? buscar, int tope);

    /// <summary>Próxima clave de la entidad.</summary>
    Task<OBJSiguienteClaveDTO> SiguienteClaveAsync(string entityName);
}
