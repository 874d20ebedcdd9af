using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Login
{
    public class LoginDTO
    {
        /// <summary>
        /// Names are uppercase, so the JSON keys follow that casing unless a naming policy changes
        /// them.
        /// </summary>
        [Required]
        public string NOMBRE { get; set; }   
        [Required]
        public string CLAVE { get; set; }
        [Required]
        public string ALIAS { get; set; }
        /// <summary>
        /// Required has no effect on a non-nullable int: a missing value binds as 0 and still
        /// passes.
        /// </summary>
        [Required]
        public int TIPOUSUARIO { get; set; }
    }

    // ---- Recuperar clave desde el login (Admin y Web), por pasos ----
    public class RecuperarClaveEnviarCodigoDTO
    {
        public int TipoUsuario { get; set; }
        public string Alias { get; set; } = "";
        public string Email { get; set; } = "";
    }

    public class RecuperarClaveValidarCodigoDTO
    {
        public int TipoUsuario { get; set; }
        public string Alias { get; set; } = "";
        public string Email { get; set; } = "";
        public string Codigo { get; set; } = "";
    }

    /// <summary>
    /// Last step: carries the code from the previous step together with the new password.
    /// </summary>
    public class RecuperarClaveCambiarDTO
    {
        public int TipoUsuario { get; set; }
        public string Alias { get; set; } = "";
        public string Email { get; set; } = "";
        public string Codigo { get; set; } = "";
        public string NuevaClave { get; set; } = "";
    }

    /// <summary>
    /// Message is optional; clients must not rely on it being present.
    /// </summary>
    public class RecuperarClaveResponseDTO
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
    }

    // ---- MFA — TOTP (TEMA 1, sesión 3) ----

    public class MfaVerificarDTO
    {
        public string Codigo { get; set; } = "";
    }

    /// <summary>
    /// Same single-field shape as MfaVerificarDTO, but kept as a separate type for the enrolment
    /// step.
    /// </summary>
    public class MfaConfirmarEnrolDTO
    {
        public string Codigo { get; set; } = "";
    }

    public class MfaEnrolInicioResponseDTO : ResponseModelDTO
    {
        /// <summary>otpauth://totp/... — el painter del qr del Admin lo escanea / el front lo muestra como link.</summary>
        public string? OtpAuthUrl { get; set; }

        /// <summary>El mismo OtpAuthUrl embebido como PNG base64 (solo para el front web).</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? QrPngBase64 { get; set; }

        /// <summary>
        /// Always written, even as null, unlike QrPngBase64.
        /// </summary>
        public string? MfaTempToken { get; set; }
    }
}
