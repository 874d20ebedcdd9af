/*
 * At host startup, calls Retomar on the notices, then on the output, then RetomarEmpresa for each
 * token that activas.Todas returns. An IOException is logged and startup goes on, and stopping
 * does nothing.
 */
using Comunes;
using Microsoft.Extensions.Hosting;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SabioAPI.Services.Tiendanube
{
    public sealed class TiendanubeAvisosArranque : IHostedService
    {
        private TiendanubeAvisos avisos;
        private TiendanubeSalida salida;
        private TiendanubeActivas activas;

        public TiendanubeAvisosArranque(TiendanubeAvisos avisos, TiendanubeSalida salida, TiendanubeActivas activas)
        {
            this.avisos = avisos;
            this.salida = salida;
            this.activas = activas;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                avisos.Retomar();
                salida.Retomar();
                // All three steps share one try, so an IOException at any company skips the
                // companies after it.
                foreach (string empresaToken in activas.Todas())
                {
                    salida.RetomarEmpresa(empresaToken);
                }
            }
            catch (IOException excepcion)
            {
                // Only IOException is caught here; any other exception leaves StartAsync.
                MyLogger.logger.Error(excepcion, "Tiendanube: no se pudieron retomar los avisos pendientes");
            }
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
