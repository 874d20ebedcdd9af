using QuataTia.DTOs.Cuentas;
using QuataTia.DTOs.Reportes;

namespace SabioAPI.Services
{
    public interface IConsultaCtaCteService
    {
        /// <summary>
        /// Configuration for the account-statement query in the given optional currency.
        /// </summary>
        Task<ConsultaCtaCteConfigDTO> ObtenerConfigAsync(short monedaOpcional);
        Task<ConsultaCtaCteResponseDTO> ConsultarAsync(ConsultaCtaCteFiltrosDTO filtros);

        /// <summary>
        /// Imprime la consulta visible con su REPORTE legacy en el formato pedido.
        /// </summary>
        Task<ReporteArchivoDTO> ImprimirAsync(ConsultaCtaCteFiltrosDTO filtros, string formato);
    }
}
