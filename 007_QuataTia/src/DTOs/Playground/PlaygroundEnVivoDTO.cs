using System.Collections.Generic;

namespace QuataTia.DTOs.Playground
{
    /// <summary>
    /// Un aviso en vivo del playground; Tipo es una de las constantes de abajo.
    /// </summary>
    public class PlaygroundEnVivoDTO
    {
        /// <summary>
        /// Tipo takes one of these strings; a listener matches on the exact lowercase value.
        /// </summary>
        public const string Latido = "latido";
        public const string Cambio = "cambio";
        public const string Creada = "creada";
        public const string Borrada = "borrada";
        public const string Trabajo = "trabajo";
        public const string Vitrina = "vitrina";

        /// <summary>
        /// Defaults to Latido when no Tipo is set.
        /// </summary>
        public string Tipo { get; set; } = Latido;
        public string? Alias { get; set; }
        public List<string> Preguntas { get; set; } = new();
        public string? Mensaje { get; set; }
    }
}
