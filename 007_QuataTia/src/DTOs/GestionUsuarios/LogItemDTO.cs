namespace QuataTia.DTOs.GestionUsuarios
{
    /// <summary>
    /// Proyección reducida del log usada por el listado de auditoría.
    /// </summary>
    public sealed class LogItemDTO
    {
        public int Numero { get; set; }
        /// <summary>
        /// The strings default to "" so the listing can render them without null checks; the
        /// nullable members stay null when absent.
        /// </summary>
        public string Nombre { get; set; } = "";
        public string Casous { get; set; } = "";
        public DateTime Fecha { get; set; }
        /// <summary>
        /// Hora is kept as text separate from Fecha, so both are needed for the full moment of the
        /// entry.
        /// </summary>
        public string Hora { get; set; } = "";
        public string Descri { get; set; } = "";
        public string? Winuse { get; set; }
        public string? Winnet { get; set; }
        public int? Pknume { get; set; }
        public string? Observ { get; set; }
    }
}
