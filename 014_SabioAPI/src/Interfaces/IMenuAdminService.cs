using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QuataTia.DTOs.Configuration;

namespace SabioAPI.Interfaces;

/// <summary>
/// Read calls return a tuple with data or an error string, while CambiarAccesoAsync returns an
/// operation result instead.
/// </summary>
public interface IMenuAdminService
{
    /// <summary>
    /// Devuelve el árbol del menú del sistema.
    /// </summary>
    Task<(MenuAdminDTO? model, string? error)> ObtenerAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Accesos a casos de uso. Solo lectura.
    /// </summary>
    Task<(CasoUsoAccesosDTO? model, string? error)> ObtenerAccesosAsync(System.Collections.Generic.IReadOnlyList<string> codigos, CancellationToken cancellationToken = default);

    /// <summary>
    /// Cambia un acceso a un caso de uso.
    /// </summary>
    Task<ConfiguracionOpResultDTO> CambiarAccesoAsync(CambiarAccesoDTO dto, CancellationToken cancellationToken = default);
}
