/*
 * Switches and thresholds for runtime monitoring. Three independent flags, all off by default,
 * turn on pool monitoring through Firebird's MON$ tables, per-request memory measurement and HTTP
 * size measurement. Two thresholds in megabytes grade per-request memory into Warning and Debug
 * log entries.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models
{
    /// <summary>
    /// Configuración para monitoreo de la API
    /// </summary>
    public class MonitoringConfig
    {
        [DisplayAttribute(Name = "Habilitar Monitoreo del Pool de Conexiones")]
        [Description("Habilita monitoreo del pool ADO.NET vía MON$ (impacto bajo en performance).")]
        public bool EnablePoolMonitoring { get; set; }

        [DisplayAttribute(Name = "Habilitar monitoreo de memoria por request (GCMemoryMiddleware)")]
        [Description("Habilita medición de memoria por request (GCMemoryMiddleware). Costoso en alto tráfico.")]
        public bool EnableMemoryMonitoring { get; set; }

        [DisplayAttribute(Name = "Habilitar Medición de Tamaño HTTP")]
        [Description("Habilita medición de tamaño request/response (overhead de MemoryStream).")]
        public bool EnableHttpSizeMonitoring { get; set; }

        /// <summary>
        /// Meant to sit above ModerateMemoryThresholdMB. With the defaults 100 and 50, a request
        /// using 70 MB crosses only the moderate threshold, and one using 120 MB crosses both.
        /// </summary>
        [DisplayAttribute(Name = "Umbral de Memoria Alta (MB)")]
        [Description("Umbral en MB sobre el cual se loguea Warning de alta memoria por request.")]
        public int HighMemoryThresholdMB { get; set; } = 100;

        [DisplayAttribute(Name = "Umbral de Memoria Moderada (MB)")]
        [Description("Umbral en MB sobre el cual se loguea Debug de memoria moderada por request.")]
        public int ModerateMemoryThresholdMB { get; set; } = 50;
    }
}
