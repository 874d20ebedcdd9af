using System;
using System.Collections.Generic;

namespace QuataTia.DTOs.Playground
{
    /// <summary>
    /// Lo que pide un corte histórico: una fecha de corte y, si hace falta, reglas extra tabla a tabla.
    /// </summary>
    public class PlaygroundCorteRequestDTO
    {
        /// <summary>
        /// Nullable, so a request can omit the cut date.
        /// </summary>
        public DateTime? FechaCorte { get; set; }

        /// <summary>
        /// Clave = una tabla (ej. "asiento-item"), Valor = otra tabla donde correr la misma regla
        /// (ej. "asiento-item-dolar").
        /// </summary>
        public Dictionary<string, string>? ReglasExtra { get; set; }
    }
}
