using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.Interfaces;

/// <summary>
/// El circuito que crea/cambia usuarios y sus pantallas:
/// 1º DIAGNOSTICAR — lee en vivo un usuario existente y propone los cambios al operador.
/// 2º PREPARAR el render.
/// 3º GRABAR / ELIMINAR / OTORGAR pantallas — la escritura.
/// 4º El BORRADOR persistente con su previa: nada se aplica hasta confirmar.
/// </summary>
public interface IUsuariosIAService
{
    /// <summary>
    /// DIAGNÓSTICO: lee los permisos del usuario (por login o por número) y le propone el render.
    /// </summary>
    Task<UsuarioDiagnosticoDTO> DiagnosticarAsync(string alias, string? login, short? numero,
        CancellationToken ct = default, bool operadorSupervisor = false);

    /// <summary>
    /// PREPARAR el render de los otorgamientos pedidos.
    /// `aplicarDirecto=false`: queda en el borrador.
    /// </summary>
    Task<UsuarioPrepararWebResultDTO> PrepararWebAsync(string alias, UsuarioPrepararWebRequestDTO request,
        UsuarioWriteSesion sesion, CancellationToken ct = default, bool aplicarDirecto = false);

    /// <summary>
    /// Quitar una raíz con todos sus hijos en una sola operación.
    /// `aplicarDirecto=false`: no escribe, arma el borrador.
    /// </summary>
    Task<UsuarioQuitarRootResultDTO> QuitarRootConTodosAsync(string alias, UsuarioQuitarRootRequestDTO request,
        UsuarioWriteSesion sesion, CancellationToken ct = default, bool aplicarDirecto = false);

    /// <summary>
    /// GRABAR — crear usuario nuevo o actualizar existente (con pantallas si vienen).
    /// `aplicarDirecto=false`: queda en el borrador.
    /// </summary>
    Task<UsuarioGrabarResultDTO> GrabarAsync(string alias, UsuarioGrabarRequestDTO request,
        UsuarioWriteSesion sesion, CancellationToken ct = default, bool aplicarDirecto = false);

    /// <summary>
    /// ELIMINAR — quita los permisos del usuario y lo desactiva.
    /// `aplicarDirecto=false`: queda en el borrador.
    /// </summary>
    Task<UsuarioEliminarResultDTO> EliminarAsync(string alias, UsuarioEliminarRequestDTO request,
        UsuarioWriteSesion sesion, CancellationToken ct = default, bool aplicarDirecto = false);

    /// <summary>
    /// OTORGAR pantallas en masa — propuesta + previa + confirmar.
    /// `aplicarDirecto=false`: queda en el borrador.
    /// </summary>
    Task<UsuarioOtorgarPantallasResultDTO> OtorgarPantallasAsync(string alias, UsuarioOtorgarPantallasRequestDTO request,
        UsuarioWriteSesion sesion, CancellationToken ct = default, bool aplicarDirecto = false);

    /// <summary>
    /// Listado de usuarios. Solo lectura, nada se toca.
    /// </summary>
    Task<UsuarioListadoResultDTO> ListarAsync(string alias, UsuarioListarRequestDTO request,
        CancellationToken ct = default, bool operadorSupervisor = false);

    /// <summary>Lectura del script del agente. Solo lectura.</summary>
    Task<ScriptLecturaDTO> LeerScriptAsync(string alias, string? texto,
        CancellationToken ct = default);

    /// <summary>Catálogo de pantallas por agente. Solo lectura.</summary>
    Task<UsuarioCatalogoPantallasResultDTO> CatalogoPantallasAsync(string alias, string? buscar,
        CancellationToken ct = default);

    /// <summary>GRUPOS: graba un grupo de usuarios con sus pantallas en una sola operación.</summary>
    Task<UsuarioGrabarGrupoResultDTO> GrabarGrupoAsync(string alias, UsuarioGrabarGrupoRequestDTO request,
        UsuarioWriteSesion sesion, CancellationToken ct = default, bool aplicarDirecto = false);

    // ============================================================
    // BORRADOR PERSISTENTE
    // ============================================================

    /// <summary>El texto de la previa: los renglones del borrador numerados desde el corte indicado.</summary>
    string TextoPrevia(UsuarioWriteSesion sesion, string alias, int corteRenglon = 0);

    /// <summary>Lee el borrador del alias. Solo lee.</summary>
    UsuarioBorradorDTO VerBorrador(UsuarioWriteSesion sesion, string alias);

    /// <summary>
    /// Saca del borrador las operaciones que coinciden con las pistas.
    /// </summary>
    UsuarioBorradorDTO SacarDelBorrador(UsuarioWriteSesion sesion, string alias, IReadOnlyList<string> pistas);

    /// <summary>
    /// Saca todo del borrador del alias. Lo que ya se aplicó no se deshace.
    /// </summary>
    UsuarioBorradorDTO LimpiarBorrador(UsuarioWriteSesion sesion, string alias);

    /// <summary>
    /// Aplica el borrador del alias.
    /// </summary>
    Task<UsuarioAplicarPreviaResultDTO> AplicarPreviaAsync(string alias, UsuarioWriteSesion sesion, CancellationToken ct = default);

    /// <summary>
    /// Publica el borrador como draft de promoción, con los datos de un alias y las
    /// credenciales de otro.
    /// </summary>
    UsuarioPreviaPropuestaDTO PublicarDraft(UsuarioWriteSesion sesion, string aliasDatos, string aliasClaims);

    /// <summary>Reabre un draft para retoque antes de aplicarlo.</summary>
    UsuarioPreviaPropuestaDTO ObtenerDraft(string aliasClaims, string usuario, string id);

    /// <summary>El draft más reciente del usuario.</summary>
    UsuarioPreviaPropuestaDTO? UltimoDraft(string aliasClaims, string usuario);

    /// <summary>
    /// Retoque del operador sobre un draft.
    /// </summary>
    UsuarioPreviaPropuestaDTO RetocarDraft(string aliasClaims, string usuario, string id, UsuarioPreviaPropuestaDTO editado);

    /// <summary>
    /// Aplica un draft editado.
    /// </summary>
    Task<UsuarioAplicarPreviaResultDTO> AplicarDraftAsync(
        string aliasClaims, string usuario, string id, UsuarioPreviaPropuestaDTO editado,
        bool exigirTurnoAnterior, CancellationToken ct = default);

    /// <summary>
    /// Retoma un draft guardado.
    /// </summary>
    string RetomarDraft(string aliasClaims, string usuario, string id);
}
