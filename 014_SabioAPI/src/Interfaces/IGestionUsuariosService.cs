/*
 * Declares the operations behind a user-management screen: user records, group membership, a
 * permission matrix for groups or users, and log queries. Every member takes a string alias as its
 * first argument and an optional CancellationToken that defaults to none. Users are addressed by a
 * short number and groups by a short group number.
 */
using QuataTia.DTOs.GestionUsuarios;

namespace SabioAPI.Interfaces;

/// <summary>
/// Servicio de la pantalla "Gestión de Usuarios".
/// </summary>
public interface IGestionUsuariosService
{
    // === Usuario fino ===
    Task<IReadOnlyList<UsuarioListadoDTO>> ListarUsuariosAsync(string alias, CancellationToken ct = default);
    /// <summary>
    /// The nullable result means callers must handle a null detail.
    /// </summary>
    Task<UsuarioDetalleDTO?> ObtenerUsuarioAsync(string alias, short numero, CancellationToken ct = default);
    Task<UsuarioCatalogosDTO> ObtenerCatalogosUsuarioAsync(string alias, CancellationToken ct = default);
    /// <summary>
    /// Create, modify, MFA reset, delete and copy all report through UsuarioOperacionResultDTO,
    /// which the caller inspects for the outcome.
    /// </summary>
    Task<UsuarioOperacionResultDTO> CrearUsuarioAsync(string alias, UsuarioGuardarDTO dto, CancellationToken ct = default);
    Task<UsuarioOperacionResultDTO> ModificarUsuarioAsync(string alias, short numero, UsuarioGuardarDTO dto, CancellationToken ct = default);
    Task<UsuarioOperacionResultDTO> ReiniciarMfaAsync(string alias, short numero, CancellationToken ct = default);
    Task<UsuarioOperacionResultDTO> EliminarUsuarioAsync(string alias, short numero, CancellationToken ct = default);
    Task<UsuarioOperacionResultDTO> CopiarUsuarioAsync(string alias, short origen, UsuarioCopiarDTO dto, CancellationToken ct = default);

    // === Membresía / grupos ===
    Task<IReadOnlyList<GrupoDTO>> ListarGruposAsync(string alias, CancellationToken ct = default);
    Task<IReadOnlyList<UsuarioGrupoCheckDTO>> ConsultarUsuariosGrupoAsync(string alias, short numGrupo, bool conTodos, CancellationToken ct = default);
    /// <summary>
    /// Takes the same UsuarioGrupoCheckDTO list shape that ConsultarUsuariosGrupoAsync returns, so
    /// a caller can read a group's list, change it and send it back.
    /// </summary>
    Task ModificarUsuariosGrupoAsync(string alias, short numGrupo, IReadOnlyList<UsuarioGrupoCheckDTO> usuarios, CancellationToken ct = default);
    Task<IReadOnlyList<GrupoDTO>> ConsultarGruposUsuarioAsync(string alias, short numUsu, CancellationToken ct = default);
    /// <summary>
    /// Groups are passed as a list of short numbers; esroot is nullable, so a caller can leave it
    /// out.
    /// </summary>
    Task<UsuarioOperacionResultDTO> GrabarMembresiaYSupervisorAsync(
        string alias, short numero, IReadOnlyList<short> grupos, bool? esroot, CancellationToken ct = default);

    // === Permisos (matriz) ===
    Task<MatrizSeguridadDTO> ObtenerMatrizGrupoAsync(string alias, short numGrupo, CancellationToken ct = default);
    Task<MatrizSeguridadDTO> ObtenerMatrizUsuarioAsync(string alias, short numUsu, CancellationToken ct = default);
    Task<IReadOnlyList<string>> BuscarTextoMatrizSeguridadAsync(string alias, string query, int topK, CancellationToken ct = default);
    /// <summary>
    /// Group and user saves share GrabarPermisosMatrizDTO, and no separate group or user number is
    /// passed alongside it.
    /// </summary>
    Task GrabarPermisosGrupoAsync(string alias, GrabarPermisosMatrizDTO request, CancellationToken ct = default);
    Task GrabarPermisosUsuarioAsync(string alias, GrabarPermisosMatrizDTO request, CancellationToken ct = default);
    Task QuitarPermisosUsuarioAsync(string alias, short numUsu, CancellationToken ct = default);

    // === Logs ===
    Task<LogsPaginadoDTO> ConsultarLogsPaginadoAsync(string alias, LogFiltroDTO filtros, CancellationToken ct = default);
    Task<LogsCatalogosDTO> ObtenerCatalogosLogsAsync(string alias, CancellationToken ct = default);
}
