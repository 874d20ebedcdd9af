namespace SabioAPI.Services
{
    /// <summary>
    /// Guarda de read-only de permiso en el recurso ABM, para usuarios POSTAL
    /// (solo-permisos) del chat WhatsApp. La empresa "armó" su servicio;
    /// ninguna otra empresa usa este guard.
    /// </summary>
    public interface IAbmPermisoGuard
    {
        /// <summary>
        /// Para el POST de /api/abmCRUD/{useCase}: devuelve null si se permite,
        /// o el motivo de rechazo (write sin permiso de escritura).
        /// </summary>
        Task<string?> MotivoSinEscrituraAsync(string alias, string useCase, string? prefijo, string accion);

        /// <summary>
        /// Para los GET que llenan las opciones de los combos (catálogos existentes):
        /// si todos los use-cases son inválidos → 404. Si al menos uno es válido →
        /// null (el useCase no condiciona el acceso, solo es la lista). Sin allowlist
        /// de use-cases: cualquiera puede ser opciones.
        /// </summary>
        Task<string?> MotivoSinLecturaAsync(string alias, string queVe, params string[] useCases);
    }
}
