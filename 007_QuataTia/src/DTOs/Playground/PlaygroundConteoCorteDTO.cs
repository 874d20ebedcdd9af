namespace QuataTia.DTOs.Playground
{
    /// <summary>
    /// Lo que una tabla tiene hasta la fecha de corte y lo que queda después.
    /// </summary>
    public class PlaygroundConteoCorteDTO
    {
        /// <summary>
        /// One table's rows up to the cut date and after it.
        /// </summary>
        public string Tabla { get; set; } = string.Empty;
        public long HastaCorte { get; set; }
        public long Despues { get; set; }
    }
}
