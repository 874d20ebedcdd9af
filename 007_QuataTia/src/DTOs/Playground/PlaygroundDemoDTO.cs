/*
 * Describes one playground base for the panel: its identity, dates, questionnaire progress and
 * work state, with no logic of its own.
 */
using System;
using System.Collections.Generic;

namespace QuataTia.DTOs.Playground
{
    /// <summary>Una base del playground, con su estado y las respuestas del cuestionario.</summary>
    public class PlaygroundDemoDTO
    {
        public string Alias { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Modelo { get; set; } = string.Empty;
        public string Base { get; set; } = string.Empty;
        public string Creador { get; set; } = string.Empty;
        /// <summary>
        /// Prospecto and Cuenta are nullable, so a base may carry neither.
        /// </summary>
        public string? Prospecto { get; set; }
        public int? Cuenta { get; set; }

        public bool APedido { get; set; }
        public bool ConIa { get; set; }
        /// <summary>
        /// Creada and Vence are non-nullable DateTime values, so an unset one reads as
        /// DateTime.MinValue.
        /// </summary>
        public DateTime Creada { get; set; }
        public DateTime Vence { get; set; }
        public bool Lista { get; set; }

        /// <summary>
        /// Respondidas and Preguntas are separate counts that this type does not tie to each other
        /// or to the number of entries in Respuestas.
        /// </summary>
        public int Respondidas { get; set; }
        public int Preguntas { get; set; }
        public Dictionary<string, string> Respuestas { get; set; } = new();

        public string? Color { get; set; }
        public bool Trabajando { get; set; }
        public bool Copia { get; set; }
        public string? Trabajo { get; set; }
        public string? Rol { get; set; }

        /// <summary>
        /// Tipo defaults to PlaygroundTipos.Demo, the same value that PlaygroundTipos.Normalizar
        /// returns for empty or unknown text.
        /// </summary>
        public string Tipo { get; set; } = PlaygroundTipos.Demo;
        public bool ParaCortar { get; set; }
        public string? Origen { get; set; }
        public string? ResumenOrigen { get; set; }
    }
}
