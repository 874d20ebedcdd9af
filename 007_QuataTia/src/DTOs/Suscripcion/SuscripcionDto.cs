/*
 * Holds the registration data sent for a subscription, with each property bound to an explicit
 * JSON key, and Verificar reports whether the required part is filled. Strings start empty and
 * numbers at zero, so a new instance fails Verificar at its first check, Modo <= 0.
 */
using System.Text.Json.Serialization;

namespace QuataTia.DTOs.Suscripcion
{
    public class SuscripcionDto
    {
        [JsonPropertyName("CUIT")]
        public string CUIT { get; set; } = string.Empty;
        [JsonPropertyName("Empresa")]
        public string Empresa { get; set; } = string.Empty;
        [JsonPropertyName("Denomi")]
        public string Denomi { get; set; } = string.Empty;
        [JsonPropertyName("Telefo")]
        public string Telefo { get; set; } = string.Empty;
        [JsonPropertyName("EMail")]
        public string EMail { get; set; } = string.Empty;
        [JsonPropertyName("DataBase")]
        public string DataBase { get; set; } = string.Empty;
        [JsonPropertyName("HardID")]
        public string HardID { get; set; } = string.Empty;
        [JsonPropertyName("SysInfo")]
        public string SysInfo { get; set; } = string.Empty;
        [JsonPropertyName("Version")]
        public string Version { get; set; } = string.Empty;
        [JsonPropertyName("User")]
        public string User { get; set; } = string.Empty;
        [JsonPropertyName("NomSucurs")]
        public string NomSucurs { get; set; } = string.Empty;
        [JsonPropertyName("IpPubl")]
        public string IpPubl { get; set; } = string.Empty;
        [JsonPropertyName("idAnyDesk")]
        public string IDAnyDesk { get; set; } = string.Empty;
        [JsonPropertyName("Modo")]
        public int Modo { get; set; } = 0;
        [JsonPropertyName("NumSucurs")]
        public short NumSucurs { get; set; } = 0;
        /// <summary>
        /// Latitud and Longitud read lowercase keys while most other keys start uppercase; each
        /// attribute fixes the exact key text.
        /// </summary>
        [JsonPropertyName("latitud")]
        public double Latitud { get; set; } = 0;
        [JsonPropertyName("longitud")]
        public double Longitud { get; set; } = 0;

        /// <summary>
        /// Metodo para verificar si los datos obligatorios estan cargados.
        /// </summary>
        public bool Verificar()
        {
            // Checks run in a fixed order and return false at the first miss; the string checks
            // use IsNullOrEmpty, so a value of only spaces passes.
            if (Modo <= 0)
                return false;
            if (string.IsNullOrEmpty(CUIT))
                return false;
            if (string.IsNullOrEmpty(Empresa))
                return false;
            if (string.IsNullOrEmpty(DataBase))
                return false;
            if (string.IsNullOrEmpty(HardID))
                return false;
            if (string.IsNullOrEmpty(SysInfo))
                return false;
            if (string.IsNullOrEmpty(Version))
                return false;
            if (string.IsNullOrEmpty(User))
                return false;
            // NumSucurs is a short; zero or a negative number fails, so 1 is the lowest accepted
            // value.
            if (NumSucurs <= 0)
                return false;
            if (string.IsNullOrEmpty(NomSucurs))
                return false;
            // Reached only when all ten checks pass; seven properties, including Denomi, EMail,
            // Latitud and Longitud, are never checked.
            return true;
        }
    }

}
