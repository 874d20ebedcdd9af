/*
 * Produces the reason text for ABM 403 answers: null means the session's company may proceed, and
 * any string is the message to show. The write check derives one code from a prefix and a use
 * case, while the read check passes as soon as any of several codes is granted. Both checks ask
 * ISistemaConfigService per company alias.
 */
using SabioDbContext;

namespace SabioAPI.Services
{
    /// <summary>
    /// Arma los motivos de las respuestas 403 del ABM: deriva el codigo del caso de uso (prefijo
    /// + use case) y comprueba si la empresa de la sesion tiene el permiso.
    /// </summary>
    public sealed class AbmPermisoGuard : IAbmPermisoGuard
    {
        private readonly ISistemaConfigService _sistemaConfig;

        public AbmPermisoGuard(ISistemaConfigService sistemaConfigService)
        {
            _sistemaConfig = sistemaConfigService;
        }

        public async Task<string?> MotivoSinEscrituraAsync(string alias, string useCase, string prefijo, string accion)
        {
            if (string.IsNullOrWhiteSpace(alias))
            {
                return "No se identificó la empresa de la sesión.";
            }

            var permiso = ObjAbmPermisos.DerivarCodigo(prefijo, useCase);
            // An empty derived code stops the check before any permission lookup is made.
            if (string.IsNullOrEmpty(permiso))
            {
                return "No se pudo determinar el permiso de la operación.";
            }

            var tiene = await _sistemaConfig.TienePermisoAsync(alias, permiso);

            return tiene ? null : $"Su usuario no tiene permiso para {accion} (caso de uso {permiso}).";
        }

        public async Task<string?> MotivoSinLecturaAsync(string alias, string queVe, params string[] useCases)
        {
            if (string.IsNullOrWhiteSpace(alias))
            {
                return "No se identificó la empresa de la sesión.";
            }

            // Lookups stop at the first granted code. When no codes are passed, nothing is checked
            // and the message lists no code.
            foreach (var useCase in useCases)
            {
                var tiene = await _sistemaConfig.TienePermisoAsync(alias, useCase);
                if (tiene)
                {
                    return null;
                }
            }

            var descripcion = string.Join(" o ", useCases);

            return $"Su usuario no tiene permiso para ver {queVe} (caso de uso {descripcion}).";
        }
    }
}
