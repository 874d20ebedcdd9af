using QuataTia.DTOs.ComprobantesNoCon;
using Comunes.Models.Stock;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Servicio de comprobantes no contables.
/// </summary>
public interface IComprobantesNoContablesService
{
    #region ABM de Comprobantes No Contables

    /// <summary>
    /// Consulta los comprobantes (Pedidos) con paginado y filtros.
    /// </summary>
    Task<List<Pedido>> ConsultaComprobantesNoConAsync(
        Comunes.Models.Cuentas.ComprobantesFilter filtros,
        string filtroCom,
        int nroPagina = 0,
        int nRegistros = 100);

    /// <summary>
    /// Calcula un artículo aislado dentro de un comprobante NoCon.
    /// <paramref name="empresaAlias"/>: si viene informado, opera sobre ese alias;
    /// si es null usa la empresa del claim SabioAlias.
    /// </summary>
    Task<CalcularArticuloResponse> CalcularArticuloEnComprobanteAsync(
        CalcularArticuloRequest request,
        string empresaAlias = null);

    /// <summary>
    /// Lee el detalle de un comprobante NoContable y lo mapea al DTO del carrito.
    /// </summary>
    Task<ComprobanteNoContableEnCarritoDTO> ObtenerComprobanteNoContableEnCarritoAsync(
        string codigoComprobante,
        int nroCuenta,
        bool ignorarCacheStock = false);

    /// <summary>
    /// Importe de los pedidos pendientes de facturar de la cuenta.
    /// </summary>
    Task<decimal> ObtenerPedidosPendientesDeFacturarAsync(int ctacte);

    /// <summary>
    /// Límite de saldo por cuenta: true si el total excede el límite de crédito de la cuenta.
    /// </summary>
    Task<bool> LimiteCuentaSuperadoAsync(int ctacte, decimal limiteCta, short tipoComprobante,
        decimal totalComprobante);

    /// <summary>
    /// Graba el comprobante a partir del carrito WEB.
    /// Retorna (idPedido grabado, mensajes de detalles no válidos).
    /// </summary>
    Task<(int nroComprobante, string error)> GrabarComprobanteNoContableDesdeCarritoAsync(
        string codigoComprobante,
        int nroCuenta,
        string obsolmedornes = "",
        string titula = "",
        bool limpiarCarrito = true,
        EntregaCarritoDTO entrega = null,
        bool retiraXMostrador = false);

    /// <summary>
    /// Alta de comprobante no contable. El número lo asigna el backend.
    /// </summary>
    Task<GrabarNoConResponse> GrabarComprobanteNoContableAsync(GrabarNoConRequest request);

    /// <summary>
    /// Graba, SIN tocar el carrito, el comprobante contrario del cliente cuya imputación quedó
    /// desbalanceada. El signo del saldo del cliente decide el comprobante.
    /// </summary>
    Task<GrabarNoConResponse> GrabarContraComprobanteSilenciosoAsync(GrabarNoConRequest request);

    /// <summary>
    /// Alícuotas de IVA activas para el combo de la línea del comprobante.
    /// </summary>
    Task<List<AlicuotaIvaDTO>> ObtenerAlicuotasIvaAsync();

    /// <summary>Reglas por artículo para el comprobante destino.</summary>
    Task<ObtenerReglasResponse> ObtenerReglasAsync(ObtenerReglasRequest request);

    /// <summary>Aplica las reglas marcadas a las líneas.</summary>
    Task<AplicarReglasResponse> AplicarReglasAsync(AplicarReglasRequest request);

    /// <summary>Limpia los pendientes de reglas cuando el form reglas se cierra sin aplicar.</summary>
    Task<LimpiarPendientesReglasResponse> LimpiarPendientesReglasAsync(LimpiarPendientesReglasRequest request);

    #endregion

    /// <summary>
    /// Lee un comprobante NoContable grabado (Venta/Compra) y lo mapea al DTO del carrito
    /// en modo SOLO LECTURA. No es un pedido.
    /// </summary>
    Task<ComprobanteNoContableEnCarritoDTO> ObtenerComprobanteNoContableGrabadoAsync(
        string codigoComprobante, int numint);

    /// <summary>
    /// Devuelve descripción y "tipo pedido" de un cliente (cuenta) para el header de Comprobantes NoCon.
    /// </summary>
    Task<NoConCuentaInfoDTO> ObtenerCuentaInfoNoConAsync(int cuentaId);

    /// <summary>
    /// Lista los centros de costo para el combo de la línea.
    /// </summary>
    Task<List<NoConComboItemDTO>> ObtenerCentrosCostoNoConAsync(string codigoComprobante, int cuentaId);

    /// <summary>
    /// Cotización de una moneda al tipo de cambio vigente a la fecha.
    /// </summary>
    Task<NoConTasaMonedaDTO> ObtenerTasaMonedaNoConAsync(short moneda, DateTime fecha);
}
