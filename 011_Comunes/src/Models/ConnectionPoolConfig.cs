/*
 * Pool and retry settings for Firebird connections through the ADO.NET provider and EF Core, given
 * as plain numbers and one flag, with defaults meant for production. The pool sizes apply to each
 * distinct connection string. The two retry values bound EF Core's transient-failure strategy:
 * EfRetryMaxCount 0 turns it off; otherwise there are at most that many retries, and the wait
 * between them is capped by EfRetryMaxDelaySeconds.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models
{
    /// <summary>
    /// Configuración del pool de conexiones de Firebird
    /// </summary>
    public class ConnectionPoolConfig
    {
        [DisplayAttribute(Name = "Habilitar Pooling")]
        [Description("Habilita pooling del proveedor ADO.NET. Recomendado true en producción.")]
        public bool Pooling { get; set; } = true;

        [DisplayAttribute(Name = "Tamaño Máximo del Pool")]
        [Description("Tamaño máximo del pool por cadena de conexión distinta.")]
        public int MaxPoolSize { get; set; } = 300;

        /// <summary>
        /// Should stay at or below MaxPoolSize. With the defaults of 10 and 300, the provider tries
        /// to keep ten idle connections and lets the pool grow to 300.
        /// </summary>
        [DisplayAttribute(Name = "Tamaño Mínimo del Pool")]
        [Description("Mínimo de conexiones idle que el proveedor intenta conservar. 0 es válido (sin piso).")]
        public int MinPoolSize { get; set; } = 10;

        /// <summary>
        /// In seconds. With the default 60, a pooled connection older than one minute is recycled
        /// instead of reused.
        /// </summary>
        [DisplayAttribute(Name = "Vida Útil de Conexión (segundos)")]
        [Description("Vida útil máxima de la conexión en el pool (segundos) antes de reciclarse.")]
        public int ConnectionLifeTime { get; set; } = 60;

        [DisplayAttribute(Name = "Timeout de Conexión (segundos)")]
        [Description("Tiempo máximo (segundos) para obtener una conexión del pool o abrir una nueva.")]
        public int ConnectionTimeout { get; set; } = 15;

        [DisplayAttribute(Name = "EF Retry Max Count")]
        [Description("Cantidad máxima de reintentos de EF Core ante fallos transitorios. 0 desactiva la estrategia.")]
        public int EfRetryMaxCount { get; set; } = 2;

        [DisplayAttribute(Name = "EF Retry Max Delay (segundos)")]
        [Description("Demora máxima entre reintentos (segundos) para la estrategia de EF Core.")]
        public int EfRetryMaxDelaySeconds { get; set; } = 2;
    }
}
