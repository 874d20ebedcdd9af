/*
 * Holds one check of totals: what was compared, the origin and result values as text, a match flag
 * and the differences.
 */
using System.Collections.Generic;

namespace QuataTia.DTOs.Playground
{
    public class PlaygroundCuadreDTO
    {
        public string Que { get; set; } = string.Empty;

        public string Origen { get; set; } = string.Empty;
        public string Resultado { get; set; } = string.Empty;
        /// <summary>
        /// Ok is set on its own; this type does not derive it from Diferencias.
        /// </summary>
        public bool Ok { get; set; }
        public List<string> Diferencias { get; set; } = new();
    }
}
