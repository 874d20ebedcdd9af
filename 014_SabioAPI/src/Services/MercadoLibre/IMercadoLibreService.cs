using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.MercadoLibre;

namespace SabioAPI.Services.MercadoLibre;

/// <summary>
/// Connection to the marketplace account through authorization: building the authorization URL,
/// handling the callback that brings either a code and state or an error, confirming the link with
/// the code, and unlinking. Most calls take the API base URL. It also reviews pending notices,
/// lists activity by day or by resource, retries movements left incomplete, resolves notices with
/// the user's decision and manages test users by role.
/// </summary>
public interface IMercadoLibreService
{
    /// <summary>El estado de la conexion con MercadoLibre.</summary>
    Task<MercadoLibreEstadoDTO> EstadoAsync(string urlApi, CancellationToken ct = default);

    /// <summary>Arma la URL de autorización.</summary>
    MercadoLibreConectarDTO Conectar(string urlApi, string volver);

    /// <summary>
    /// El callback de MercadoLibre: viene con el codigo y el state, o con el error.
    /// </summary>
    Task<MercadoLibreVuelta> VolverAsync(string? code, string? state, string? error,
        string urlApi, CancellationToken ct = default);

    /// <summary>Confirma el vinculo con el codigo recibido.</summary>
    Task<MercadoLibreMensajeDTO> ConfirmarConexionAsync(string codigo, string urlApi,
        CancellationToken ct = default);

    /// <summary>Quita el vinculo con MercadoLibre.</summary>
    Task<ResponseModelDTO> DesconectarAsync(string urlApi, CancellationToken ct = default);

    /// <summary>Revisa los avisos pendientes.</summary>
    Task<MercadoLibreMensajeDTO> RevisarAvisosAsync(string urlApi, CancellationToken ct = default);

    /// <summary>La actividad de un dia.</summary>
    MercadoLibreActividadListaDTO Actividad(DateTime? dia);

    /// <summary>La historia de un recurso.</summary>
    MercadoLibreActividadListaDTO Recorrido(string recurso);

    /// <summary>
    /// Vuelve a intentar un movimiento que quedo sin completar.
    /// </summary>
    Task<MercadoLibreResultadoDTO> ReintentarAsync(
        MercadoLibreActividadDTO movimiento, CancellationToken ct = default);

    /// <summary>
    /// Resuelve un aviso con lo que decidio el usuario.
    /// </summary>
    Task<MercadoLibreResultadoDTO> DecidirAsync(MercadoLibreDecidirRequestDTO pedido,
        CancellationToken ct = default);

    /// <summary>
    /// Los usuarios de prueba de esta cuenta.
    /// </summary>
    Task<MercadoLibreUsuariosPruebaDTO> UsuariosPruebaAsync(CancellationToken ct = default);

    /// <summary>
    /// Genera un usuario de prueba con el rol pedido.
    /// </summary>
    Task<MercadoLibreUsuariosPruebaDTO> CrearUsuarioPruebaAsync(string rol,
        CancellationToken ct = default);
}
