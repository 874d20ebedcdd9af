using System.Threading;
using System.Threading.Tasks;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.Interfaces
{
    /// <summary>
    /// Lectura del agente de logs sobre la bitácora de eventos. De solo lectura.
    /// </summary>
    public interface ILogsAgenteService
    {
        /// <summary>
        /// Takes two aliases: aliasDatos for the data read and aliasSesion for the caller's
        /// session. They need not be equal.
        /// </summary>
        Task<LogsAgenteResultadoDTO> BuscarAsync(LogsAgentePedidoDTO pedido, string aliasDatos,
            string aliasSesion, CancellationToken ct);
    }
}
