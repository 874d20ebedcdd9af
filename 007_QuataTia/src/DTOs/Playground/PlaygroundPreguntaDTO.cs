using System.Collections.Generic;

using QuataTia.Relevamiento;

namespace QuataTia.DTOs.Playground
{
    /// <summary>
    /// A survey question as shown for one base, with its current answer and whether it applies.
    /// </summary>
    public class PlaygroundPreguntaDTO : IPreguntaRelevamiento
    {
        public bool DeLaBase { get; set; }

        public bool DeLaFicha { get; set; }

        public string Id { get; set; } = string.Empty;
        public string Texto { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "texto" when no type is sent.
        /// </summary>
        public string Tipo { get; set; } = "texto";

        /// <summary>
        /// Nullable; no parent is a valid state.
        /// </summary>
        public string? Madre { get; set; }

        public string? Ayuda { get; set; }

        /// <summary>Las respuestas posibles, si el tipo admite elegir entre algunas.</summary>
        public List<string> Opciones { get; set; } = new();

        /// <summary>
        /// Para una selección: las opciones que siempre están elegidas.
        /// </summary>
        public List<string> Fijas { get; set; } = new();

        /// <summary>
        /// Las condiciones que habilitan la pregunta.
        /// </summary>
        public List<RelevamientoCondicionDTO> Cuando { get; set; } = new();

        /// <summary>
        /// Lo mismo, pero por opción: la clave es una de las opciones.
        /// </summary>
        public Dictionary<string, List<RelevamientoCondicionDTO>> OpcionesCuando { get; set; } = new();

        public string? Pantalla { get; set; }
        public string? PantallaNombre { get; set; }

        /// <summary>
        /// Null when the question has no saved answer.
        /// </summary>
        public string? Respuesta { get; set; }

        /// <summary>
        /// Defaults to true, so a question applies unless it is explicitly switched off.
        /// </summary>
        public bool Aplica { get; set; } = true;
        public string Destino { get; set; } = string.Empty;
        public List<string> FueraDeLaWeb { get; set; } = new();
    }
}
