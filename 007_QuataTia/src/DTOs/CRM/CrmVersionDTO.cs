namespace QuataTia.DTOs.CRM
{
    /// <summary>
    /// Catálogo CrmVersion.
    /// </summary>
    public class CrmVersionDTO
    {
        /// <summary>Número de versión.</summary>
        public int Numero { get; set; }

        /// <summary>
        /// Null when the version has no name.
        /// </summary>
        public string? Nombre { get; set; }
    }
}
