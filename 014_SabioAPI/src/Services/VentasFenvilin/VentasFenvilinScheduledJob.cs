using Comunes;
using Comunes.Models;
using QuataTia.DTOs.VentasFenvilin;
using System.Linq;

namespace SabioAPI.Services.VentasFenvilin
{
    public class VentasFenvilinScheduledJob : SabioAPI.Services.ScheduledJobs.IScheduledJob
    {
        private readonly IVentasFenvilinImportService _importService;

        public VentasFenvilinScheduledJob(IVentasFenvilinImportService importService)
        {
            _importService = importService;
        }

        public string Nombre => "VentasFenvilin";

        /// <summary>
        /// Corrida programada. La espera a la cola o el hueco de ventana lleguen aquí como
        /// cancelación, y se dejan pasar para que el hospedaje las cuente como una corrida
        /// saltada en vez de como fallida.
        /// </summary>
        public async Task EjecutarAsync(ScheduledJobItemConfig config, CancellationToken cancellationToken)
        {
            // Cancellation is not caught here, so it leaves this method as an exception and is not
            // logged as a failed run.
            VentasFenvilinImportResultDTO resultado = await _importService.ImportarAsync(config, cancellationToken);
            if (!resultado.Success)
            {
                MyLogger.logger.Warning(
                    "VentasFenvilin: la corrida no terminó bien ({Detalle})",
                    resultado.Error?.Detail);
                // A failed run stops here, so partial-load warnings are never logged for it.
                return;
            }

            if (resultado.ArchivosParciales > 0)
            {
                MyLogger.logger.Warning(
                    "VentasFenvilin: {Cantidad} archivo(s) con carga parcial. {Detalle}",
                    resultado.ArchivosParciales,
                    string.Join(" | ", resultado.Avisos.Take(8)));
            }
        }
    }
}
