namespace QuataTia.DTOs.Versiones
{
    /// <summary>Resultado de revertir una versión entera del sistema.</summary>
    public class VersionRevertirDTO
    {
        /// <summary>
        /// False means the whole revert failed and Numero stays null; Mensaje then carries the
        /// reason shown to the user.
        /// </summary>
        public bool Ok { get; set; }
        /// <summary>Número de la versión que acaba de crearse al revertir. Null si no se pudo.</summary>
        public int? Numero { get; set; }
        public string Mensaje { get; set; } = "";
        /// <summary>
        /// Revertidos and Omitidos are plain counters; a result with both at zero and Ok true means
        /// nothing needed reverting.
        /// </summary>
        public int Revertidos { get; set; }
        public int Omitidos { get; set; }
    }
}
