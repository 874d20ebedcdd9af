using QuataTia.DTOs.Contabilidad;

namespace SabioAPI.Services.Domain;

/// <summary>Libro Diario</summary>
public interface ILibroDiarioService
{
    /// <summary>Consulta el Libro Diario</summary>
    Task<LibroDiarioResponseDTO> ConsultarAsync(LibroDiarioFiltrosDTO filtros);
}
