using System;
using System.Collections.Generic;

using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Playground
{
    /// <summary>
    /// El diagnóstico previo a un corte: si se puede, y lo que hay que saber antes de cortar.
    /// </summary>
    public class PlaygroundCorteDiagnosticoDTO : ResponseModelDTO
    {
        /// <summary>
        /// Puede reports whether a cut can run; Problemas and Avisos say why not or what to watch
        /// for.
        /// </summary>
        public bool Puede { get; set; }
        public List<string> Problemas { get; set; } = new();
        public List<string> Avisos { get; set; } = new();

        public DateTime FechaCorte { get; set; }
        /// <summary>
        /// Size in megabytes, as a whole number.
        /// </summary>
        public long TamanoMb { get; set; }
        public bool OrigenEsProduccion { get; set; }

        public DateTime? AsientosDesde { get; set; }
        public DateTime? AsientosHasta { get; set; }
        /// <summary>
        /// A count of entries, not a date.
        /// </summary>
        public long AsientosFuturos { get; set; }

        public string Origen { get; set; } = string.Empty;

        /// <summary>Por tabla: cuántas filas tiene hasta la fecha y cuántas después.</summary>
        public List<PlaygroundConteoCorteDTO> Conteos { get; set; } = new();

        /// <summary>
        /// Fechas de corte sugeridas.
        /// </summary>
        public List<PlaygroundFechaCorteSugeridaDTO> Sugeridas { get; set; } = new();
    }
}
