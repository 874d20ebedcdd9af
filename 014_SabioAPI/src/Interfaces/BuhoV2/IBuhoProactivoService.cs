using QuataTia.DTOs.BuhoV2;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Interfaces.BuhoV2;

/// <summary>
/// Tareas del equipo, reposiciones y faltantes.
/// </summary>
public interface IBuhoProactivoService
{
    /// <summary>Las tareas de un equipo.</summary>
    Task<TareasBuhoDTO> TareasAsync(string desde);

    /// <summary>Las reposiciones abiertas.</summary>
    Task<ReposicionesBuhoDTO> ReposicionesAsync();

    /// <summary>
    /// The soltar flag switches this call from taking the replenishment to releasing it, so one
    /// method does both.
    /// </summary>
    Task<ResponseModelDTO> TomarReposicionAsync(ReposicionTomarBuhoRequest req, bool soltar);

    /// <summary>
    /// Anota un faltante en una linea del pedido.
    /// </summary>
    Task<FaltanteBuhoDTO> FaltanteAsync(int pedido, int linea, FaltanteBuhoRequest req);
}
