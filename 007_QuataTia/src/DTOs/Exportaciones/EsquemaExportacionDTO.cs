using System;
using System.Collections.Generic;

namespace QuataTia.DTOs.Exportaciones
{
    public class EntradaExportacionDTO
    {
        public int Numero { get; set; }
        public string Nombre { get; set; } = string.Empty;
        /// <summary>
        /// Numexp links the entry to its schema Numero. Key is the name that Filtros dictionaries
        /// use to inject values.
        /// </summary>
        public int Numexp { get; set; }
        public string Key { get; set; } = string.Empty;
        public string Tipo { get; set; } = string.Empty;
        public string? Tablafo { get; set; }
        public string? Campfo { get; set; }
        public bool? Opcion { get; set; }
        public string? Valdef { get; set; }
        /// <summary>Extra de la pestaña Web del P/E/S (control embebido).</summary>
        public EntradaConfigWebDTO? Web { get; set; }
    }

    /// <summary>
    /// Detalle de un archivo dentro del esquema (ZEXARC) con sus salidas (ZEXDET).
    /// </summary>
    public class ArchivoExportacionDTO
    {
        public int Numero { get; set; }
        /// <summary>
        /// Numexp points back to the owning schema.
        /// </summary>
        public int Numexp { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public string Archiv { get; set; } = string.Empty;
        public int Tipo { get; set; }
        public string? Sql { get; set; }
        public string? Separa { get; set; }
        /// <summary>
        /// Nullable: null means the header option was not set.
        /// </summary>
        public bool? Sincab { get; set; }
        public List<SalidaExportacionDTO> Salidas { get; set; } = new();
    }

    public class SalidaExportacionDTO
    {
        public int Numero { get; set; }
        public int Numdet { get; set; }
        /// <summary>
        /// Nullable, so ordering must handle outputs without Orden.
        /// </summary>
        public int? Orden { get; set; }
        public string Campo { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        /// <summary>Tipo .NET del campo (string, int, DateTime, Decimal, etc.).</summary>
        public string Tipo { get; set; } = string.Empty;
        /// <summary>
        /// Desde and Hasta are nullable positions. Either may be missing.
        /// </summary>
        public int? Desde { get; set; }
        public int? Hasta { get; set; }
        /// <summary>
        /// This raw value can mix a mask with OCULTO/TOTAL keywords separated by '|'. Use
        /// SalidaExportacionFormato to read it.
        /// </summary>
        public string? Format { get; set; }
        /// <summary>Extra de la pestaña Web de la salida (config API).</summary>
        public SalidaConfigWebDTO? Web { get; set; }
    }
}
