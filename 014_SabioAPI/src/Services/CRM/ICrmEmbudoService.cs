/*
 * The CRM sales funnel: making sure the sales type exists, reading the funnel over a date range
 * with channel, origin and optional agent filters, moving tickets between stages, and turning
 * tickets into sales.
 */
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM
{
    public interface ICrmEmbudoService
    {
        Task AsegurarTipoDeVentasAsync(string alias, CancellationToken ct = default);
        Task<CrmEmbudoDTO> LeerAsync(string alias, DateTime desde, DateTime hasta, string canal, string origen, int? agente, CancellationToken ct = default);
        Task MoverAsync(string alias, int ticket, int etapa, CancellationToken ct = default);
        Task<CrmVentaTicketDTO> VentaAsync(string alias, int ticket, CancellationToken ct = default);
        Task<CrmVentaTicketDTO> PasarAVentaAsync(string alias, int ticket, CancellationToken ct = default);
        /// <summary>
        /// Returns an int instead of the CrmVentaTicketDTO that VentaAsync and PasarAVentaAsync
        /// return.
        /// </summary>
        Task<int> AbrirVentaAsync(string alias, int ticket, CancellationToken ct = default);
        Task<CrmClienteErpDTO> ClienteAsync(string alias, int cuenta, CancellationToken ct = default);
        /// <summary>
        /// Returns the tipo number together with its stages as a named tuple.
        /// </summary>
        Task<(int Tipo, List<CrmEmbudoEtapaDTO> Etapas)> EtapasAsync(string alias, CancellationToken ct = default);
        /// <summary>
        /// Takes a collection of ticket numbers and returns a HashSet&lt;int&gt;.
        /// </summary>
        Task<HashSet<int>> EnCursoAsync(string alias, IReadOnlyCollection<int> tickets, CancellationToken ct = default);
    }
}
