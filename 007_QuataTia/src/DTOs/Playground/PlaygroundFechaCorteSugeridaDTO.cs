using System;

namespace QuataTia.DTOs.Playground
{
    /// <summary>
    /// Una fecha de corte sugerida, con lo que quedaría en la base histórica y en la de producción.
    /// </summary>
    public class PlaygroundFechaCorteSugeridaDTO
    {
        /// <summary>
        /// Historica and Produccion are what would stay in each base on that date.
        /// </summary>
        public DateTime Fecha { get; set; }
        public long Historica { get; set; }
        public long Produccion { get; set; }
    }
}
