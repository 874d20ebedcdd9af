using System;
using System.Collections.Generic;

namespace QuataTia.DTOs.Playground
{
    /// <summary>
    /// Una casilla del tablero de recetas: en qué está cada pieza del modelo para este negocio.
    /// Sin dato, el estado queda en sin_armar.
    /// </summary>
    public class PlaygroundRecetaDTO
    {
        /// <summary>
        /// Estado takes one of these three strings.
        /// </summary>
        public const string Lista = "lista";
        public const string Armandose = "armandose";
        public const string SinArmar = "sin_armar";

        /// <summary>
        /// Modelo starts as null behind a null-forgiving initializer, so it holds null until a
        /// value is assigned; the other strings default to empty.
        /// </summary>
        public string Modelo { get; set; }                   = null!;
        public string Cliente { get; set; }                  = string.Empty;
        public string Rubro { get; set; }                    = string.Empty;
        public string Subrubro { get; set; }                 = string.Empty;
        public List<string> Modulos { get; set; }            = new();

        /// <summary>
        /// Defaults to SinArmar, matching the rule that a cell without data stays sin_armar.
        /// </summary>
        public string Estado { get; set; }                   = SinArmar;

        public string Fuente { get; set; }                   = string.Empty;
        public string Origen { get; set; }                   = string.Empty;

        public string? Perfil { get; set; }
        public DateTime? Armada { get; set; }
        public long Comprobantes { get; set; }
        public long Articulos { get; set; }
    }
}
