using Comunes.Models;

namespace SabioAPI.Services.ScheduledJobs
{
    /// <summary>
    /// Un job del cron de la API. Su <see cref="Nombre"/> es la clave de su configuración en
    /// Settings:ScheduledJobs:Jobs, de donde salen sus días, horarios y datos.
    /// </summary>
    public interface IScheduledJob
    {
        string Nombre { get; }

        /// <summary>
        /// Una corrida. La cancelación sale como excepción y cuenta como corrida saltada, no fallida.
        /// </summary>
        Task EjecutarAsync(ScheduledJobItemConfig config, CancellationToken cancellationToken);
    }
}
