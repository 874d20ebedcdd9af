using QuataTia.DTOs.Configuration;

namespace SabioAPI.Interfaces;

/// <summary>Escritura de casos de uso y ramas (CRUD) por alias.</summary>
public interface ICasosUsoAdminService
{
    /// <summary>
    /// Write operations on use cases, each returning a shared result DTO.
    /// </summary>
    Task<ConfiguracionOpResultDTO> CrearAsync(CasoUsoDTO dto, CancellationToken cancellationToken = default);
    Task<ConfiguracionOpResultDTO> ModificarAsync(CasoUsoCambioDTO dto, CancellationToken cancellationToken = default);
    Task<ConfiguracionOpResultDTO> EliminarAsync(string codigo, CancellationToken cancellationToken = default);
    /// <summary>
    /// Menu branches have their own create, modify and delete calls, each keyed by a string code.
    /// </summary>
    Task<ConfiguracionOpResultDTO> CrearRamaAsync(RamaMenuDTO dto, CancellationToken cancellationToken = default);
    Task<ConfiguracionOpResultDTO> ModificarRamaAsync(RamaMenuCambioDTO dto, CancellationToken cancellationToken = default);
    /// <summary>
    /// Branch deletion takes only the code, so callers must resolve the branch beforehand.
    /// </summary>
    Task<ConfiguracionOpResultDTO> EliminarRamaAsync(string codigo, CancellationToken cancellationToken = default);

    /// <summary>Cambia la visibilidad de UNA categoría (CasosUso + CasosUsoIdiomas).</summary>
    Task<ConfiguracionOpResultDTO> OcultarRamaEnWebAsync(string codigo, bool ocultar, CancellationToken cancellationToken = default);

    /// <summary>Cambia la visibilidad de VARIAS categorías que correspondan a casos de uso.</summary>
    Task<ConfiguracionOpResultDTO> OcultarEnWebAsync(IReadOnlyList<string> codigos, bool ocultar, CancellationToken cancellationToken = default);
}
