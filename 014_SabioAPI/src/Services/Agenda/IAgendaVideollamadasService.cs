using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.Agenda;

/// <summary>
/// Las videollamadas de la agenda: la conexión del usuario con cada plataforma (su autorización y
/// la vuelta de ella) y las reuniones que se crean y borran en esas plataformas.
/// </summary>
public interface IAgendaVideollamadasService
{
    /// <summary>Las plataformas y si el usuario tiene cada una conectada.</summary>
    Task<AgendaVideollamadasDTO> EstadoAsync();

    /// <summary>El link de autorización de la plataforma <paramref name="clave"/>; vuelve a <paramref name="volver"/>.</summary>
    AgendaVideoConectarDTO Conectar(string clave, string urlApi, string volver);

    /// <summary>Olvida la conexión del usuario con la plataforma.</summary>
    Task<ResponseModelDTO> DesconectarAsync(string clave);

    /// <summary>Crea la reunión en la plataforma y devuelve su link.</summary>
    Task<AgendaVideoReunionDTO> CrearReunionAsync(string clave, string titulo, DateTime inicio, int duracion);

    /// <summary>Borra la reunión en la plataforma; nulo si se borró, si no el motivo.</summary>
    Task<string> BorrarReunionAsync(string clave, string codigo);

    Task<string> MoverReunionAsync(string clave, string codigo, string titulo, DateTime inicio, int duracion);

    /// <summary>La vuelta de la autorización de la plataforma (el código o el error que manda).</summary>
    Task<AgendaVideoVuelta> VolverAsync(string clave, string code, string state, string error, string urlApi);

    /// <summary>Confirma la conexión pendiente con el código que recibió el usuario.</summary>
    Task<AgendaConexionConfirmadaDTO> ConfirmarConexionAsync(string codigo);
}
