/*
 * Authentication response that extends ResponseModelDTO with a token, its expiration, numeric
 * business, user, client and deposit ids, and descriptive strings. System.Text.Json attributes
 * decide the JSON shape: CuentaNumero, StringStatusMessage and MfaTempToken are omitted while
 * null, and Esroot is written under the lowercase name "esroot".
 */
using System.Text.Json.Serialization;
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Login
{
    public class AuthenticationResponseDTO : ResponseModelDTO
    {
        /// <summary>
        /// Token and the other string properties declared without an initializer stay null until
        /// assigned. They carry no JsonIgnore attribute, so an unset one is written as null rather
        /// than left out.
        /// </summary>
        public string Token { get; set; }
        public DateTime Expiration { get; set; }
        public int businessId { get; set; }
        public int userId { get; set; }
        public int clientId { get; set; }
        public int depositId { get; set; }
        public string nombreUsuario { get; set; }
        public string empresa { get; set; }
        public string empresaCuit { get; set; }
        public string apiVersion { get; set; }
        public string basedatos { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? CuentaNumero { get; set; }

        // Cuentas master del maestro erp_login (TEMA 10). El front lo lee del JSON en minúsculas.
        [JsonPropertyName("esroot")]
        public bool? Esroot { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? StringStatusMessage { get; set; }

        // ---- MFA (TOTP, TEMA 1) ----
        public MfaPendingTipo MfaPending { get; set; }

        /// <summary>
        /// MfaTempToken appears in the JSON only when it holds a value, so a response that has no
        /// token for this step carries no such key at all.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? MfaTempToken { get; set; }
    }
}
