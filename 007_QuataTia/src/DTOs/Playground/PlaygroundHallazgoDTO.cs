namespace QuataTia.DTOs.Playground
{
    /// <summary>
    /// One finding; Gravedad takes one of the three constants below and defaults to Menor.
    /// </summary>
    public class PlaygroundHallazgoDTO
    {
        public const string Grave = "grave";
        public const string Importante = "importante";
        public const string Menor = "menor";

        public string Gravedad { get; set; } = Menor;
        public string Tema { get; set; } = string.Empty;
        public string Detalle { get; set; } = string.Empty;

        /// <summary>
        /// Lo que el pulido puede hacer sin que le pregunten.
        /// </summary>
        public string? Arreglo { get; set; }
    }
}
