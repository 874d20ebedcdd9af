/*
 * Collections through a Mercado Pago connection. State, connect and disconnect all return the same
 * CrmMercadoPagoEstadoDTO. The remaining calls handle payment links, crediting, billing, balances,
 * listings and transfer review for an alias. Every member takes an optional CancellationToken.
 */
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM
{
    public interface ICrmCobrosService
    {
        Task<CrmMercadoPagoEstadoDTO> EstadoAsync(string alias, CancellationToken ct = default);
        Task<CrmMercadoPagoEstadoDTO> ConectarAsync(string alias, CrmMercadoPagoConectarDTO pedido, CancellationToken ct = default);
        Task<CrmMercadoPagoEstadoDTO> DesconectarAsync(string alias, CancellationToken ct = default);
        /// <summary>
        /// Payment links come either from a ticket or from an account balance through
        /// LinkDeSaldoAsync, and both return CrmLinkPagoResultadoDTO.
        /// </summary>
        Task<CrmLinkPagoResultadoDTO> LinkDePagoAsync(string alias, int ticket, CrmLinkPagoPedidoDTO pedido, CancellationToken ct = default);
        /// <summary>
        /// Keyed by an ordenId string, not by a ticket number.
        /// </summary>
        Task AcreditarAsync(string alias, string ordenId, CancellationToken ct = default);
        Task<CrmCobrosAjustesDTO> AjustesAsync(string alias, CancellationToken ct = default);
        /// <summary>
        /// Saving rules returns the full CrmCobrosAjustesDTO, the same shape that AjustesAsync
        /// reads.
        /// </summary>
        Task<CrmCobrosAjustesDTO> GuardarReglasAsync(string alias, CrmCobrosReglasDTO reglas, CancellationToken ct = default);
        Task<CrmFacturaResultadoDTO> FacturarAsync(string alias, int ticket, CrmFacturarPedidoDTO pedido, CancellationToken ct = default);
        Task<CrmSaldoCuentaDTO> SaldoAsync(string alias, int cuenta, CancellationToken ct = default);
        Task<CrmLinkPagoResultadoDTO> LinkDeSaldoAsync(string alias, int cuenta, CrmLinkSaldoPedidoDTO pedido, CancellationToken ct = default);
        /// <summary>
        /// desde and hasta bound the listing by date.
        /// </summary>
        Task<CrmCobrosListaDTO> ListarAsync(string alias, DateTime desde, DateTime hasta, CancellationToken ct = default);
        /// <summary>
        /// Confirming and rejecting take the same revision DTO and a string id, and both return a
        /// CrmCobroDTO.
        /// </summary>
        Task<CrmCobroDTO> ConfirmarTransferenciaAsync(string alias, string id, CrmTransferenciaRevisionDTO revision, CancellationToken ct = default);
        Task<CrmCobroDTO> RechazarTransferenciaAsync(string alias, string id, CrmTransferenciaRevisionDTO revision, CancellationToken ct = default);
    }
}
