using QuataTia.DTOs.BuhoV2;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Interfaces.BuhoV2;

/// <summary>
/// Tareas y tipos de tarea: qué puede hacer cada equipo, en cada depósito. La configura el admin
/// y la lee la app.
/// </summary>
public interface IBuhoEquiposPermisosService
{
    /// <summary>Los tipos con su nombre y las tareas.</summary>
    Task<PermisosEquiposBuhoDTO> ListarAsync();

    /// <summary>
    /// Graba los permisos que trae el pedido.
    /// </summary>
    Task<ResponseModelDTO> GrabarAsync(short usuario, GrabarPermisosBuhoRequest pedido);
}
