/*
 * Carries the result of entering the playground with the test login. It adds plain token, user,
 * account and company properties to the shared ResponseModelDTO fields, with no logic of its own.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Playground
{
    /// <summary>
    /// Lo que devuelve el acceso al playground con el login de prueba.
    /// </summary>
    public class PlaygroundAccesoDTO : ResponseModelDTO
    {
        public int Tipo { get; set; }

        /// <summary>
        /// Expira is kept as text, not a DateTime, and starts empty rather than null.
        /// </summary>
        public string Expira { get; set; } = string.Empty;

        public string Alias { get; set; } = string.Empty;

        public string Login { get; set; } = string.Empty;
        public string Token { get; set; } = string.Empty;
        public int UserId { get; set; }

        /// <summary>
        /// Esroot is nullable, so null stays distinct from false.
        /// </summary>
        public bool? Esroot { get; set; }

        public string? Empresa { get; set; }
        public string? EmpresaCuit { get; set; }

        public int? CuentaNumero { get; set; }
        public string? Color { get; set; }
        public int BusinessId { get; set; }
        public int ClientId { get; set; }

        public string? ApiVersion { get; set; }

        public string? UrlFront { get; set; }
    }
}
