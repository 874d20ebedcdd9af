using System.Collections.Generic;

namespace QuataTia.DTOs.Exportaciones
{
    /// <summary>
    /// Request para el preview del SQL del reporte.
    /// Permite ejecutar la query con parametros, timeout y flags para diagnostico.
    /// </summary>
    public class SqlReportePreviewRequestDTO
    {
        public string Sql { get; set; } = string.Empty;
        public Dictionary<string, object?> Filtros { get; set; } = new();
        /// <summary>
        /// This preview defaults to 100 rows, unlike VistaPreviaRequestDTO, which defaults to 500.
        /// </summary>
        public int Top { get; set; } = 100;
        /// <summary>
        /// Si true, devuelve solo el schema (sin filas).
        /// </summary>
        public bool SchemaOnly { get; set; }
        /// <summary>
        /// Independent from SchemaOnly. Both flags default to false.
        /// </summary>
        public bool SoloDatos { get; set; }
        /// <summary>
        /// Timeout en segundos para esta ejecucion.
        /// </summary>
        public int TimeoutSeg { get; set; }
        /// <summary>
        /// Entradas del esquema a replicar como parametros en la preview.
        /// </summary>
        public List<EntradaExportacionDTO> Entradas { get; set; } = new();
    }

    public class SqlReportePreviewResponseDTO
    {
        public bool Ok { get; set; }
        public string? Error { get; set; }
        public int ElapsedMs { get; set; }
        public List<VistaPreviaColumnaDTO> Columnas { get; set; } = new();
        public List<Dictionary<string, object?>> Filas { get; set; } = new();
        /// <summary>
        /// Can exceed Filas.Count when Truncado is true.
        /// </summary>
        public int TotalFilasLeidas { get; set; }
        public bool Truncado { get; set; }
        /// <summary>
        /// Plan de ejecucion SQL Server en formato XML.
        /// </summary>
        public string? Plan { get; set; }
        /// <summary>
        /// Advertencias de estructura SQL detectadas.
        /// </summary>
        public List<string> Warnings { get; set; } = new();
        /// <summary>
        /// Advertencias de performance.
        /// </summary>
        public List<string> PerformanceWarnings { get; set; } = new();
        /// <summary>
        /// Salidas detectadas en el SQL ejecutado.
        /// </summary>
        public List<SalidaExportacionDTO> Salidas { get; set; } = new();
        /// <summary>
        /// Indices presentes en cada tabla mencionada en la query.
        /// </summary>
        public List<SqlIndiceTablaDTO> Indices { get; set; } = new();
        /// <summary>
        /// Diagnostico resumido por tabla.
        /// </summary>
        public List<SqlTablaDiagnosticoDTO> Tablas { get; set; } = new();
    }

    /// <summary>
    /// Indice de una tabla — una entrada por (tabla, indice).
    /// </summary>
    public class SqlIndiceTablaDTO
    {
        public string Tabla { get; set; } = string.Empty;
        public string Indice { get; set; } = string.Empty;
        public bool Unico { get; set; }
        public bool Activo { get; set; }
        public List<string> Columnas { get; set; } = new();
        /// <summary>
        /// Nullable: null means no selectivity figure, which is not the same as 0.
        /// </summary>
        public double? Selectividad { get; set; }
    }

    /// <summary>
    /// Resumen de indices por tabla.
    /// </summary>
    public class SqlTablaDiagnosticoDTO
    {
        public string Tabla { get; set; } = string.Empty;
        public bool TieneIndiceActivo { get; set; }
        public int IndicesActivos { get; set; }
        /// <summary>
        /// A per-table summary. It sits alongside TieneIndiceActivo and IndicesActivos, which come
        /// from the Indices list.
        /// </summary>
        public bool LecturaNatural { get; set; }
        public string Resumen { get; set; } = string.Empty;
    }
}
