using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.Tesoreria;

namespace SabioAPI.Services
{
    /// <summary>
    /// Contrato del servicio de cobros y pagos.
    /// </summary>
    public interface ICobrosPagosService
    {
        /// <summary>
        /// Obtiene la configuración del comprobante de cobro/pago.
        /// </summary>
        Task<ComprobanteConfigDTO> GetConfigAsync(string codigoComprobante);

        /// <summary>
        /// Graba un comprobante de cobro o pago. Valida que el turno de caja, si se lo
        /// indica, exista en MOVCAJAS y que el operador tenga permiso (CAJA_XXXXX = SI) antes de invocar
        /// a ComprobanteContableService.GrabarComprobanteContableAsync.
        /// </summary>
        Task<GrabarComprobanteContableResponseDTO> GrabarComprobanteCobroPagoAsync(ComprobanteContableRequestDTO request);

        /// <summary>
        /// Lista los talonarios disponibles para un código de comprobante (COMPROXTAL x TALONARIOS).
        /// </summary>
        Task<List<TalonarioOpcionDTO>> ObtenerTalonariosComprobanteAsync(string codigoComprobante);

        /// <summary>
        /// Lista las cajas con turno abierto habilitadas para el usuario.
        /// </summary>
        Task<List<CajaOpcionDTO>> ObtenerCajasAsync();

        /// <summary>
        /// Turno abierto más reciente de la caja indicada, si el usuario tiene permiso sobre ella.
        /// Retorna el NROMOV del turno abierto o 0 si no hay.
        /// </summary>
        Task<int> ObtenerTurnoCajaAbiertaAsync(short nroCaja);

        /// <summary>
        /// Lista los bancos disponibles para cheques emitidos.
        /// </summary>
        Task<List<BancoItemDTO>> ObtenerBancosAsync();

        /// <summary>
        /// Lista las cuentas bancarias con sus datos (Nro, Nombre, Banco, Moneda) para la carga de cheques.
        /// </summary>
        Task<List<CuentaBancoItemDTO>> ObtenerCuentasBancosAsync();

        /// <summary>
        /// Lista los tipos de comprobante de retencion disponibles.
        /// </summary>
        Task<List<RetencionTipoDTO>> ObtenerTiposRetencionesAsync(string codigoComprobante);

        /// <summary>
        /// Lista las cajas con turno abierto habilitadas para el usuario.
        /// </summary>
        Task<List<CuentaCajaItemDTO>> ObtenerCuentasCajaAsync(short caja = 0, int turno = 0);

        /// <summary>Recupera la cabecera de un comprobante de cobro/pago grabado (COMPROBANTE + GRALASIEN sintetizado) para precargar el formulario en modo edición.</summary>
        Task<CobPagGrabadoResponseDTO> ObtenerComprobanteGrabadoAsync(string codigoComprobante, int asiento);

        /// <summary>
        /// Lista los comprobantes pendientes del cliente para aplicar cobros o pagos.
        /// </summary>
        Task<List<ComprobantePendienteAplicacionDTO>> ObtenerComprobantesPendientesAsync(string codigoComprobante, int cuenta, short sucursal = 0, DateTime? fechaCom = null);

        /// <summary>Cheques en cartera de la caja indicada (caja==0 trae todas). Si esPresupuesto, solo los de PRESUP=1.</summary>
        Task<List<ChequeCarteraItemDTO>> ObtenerChequesCarteraAsync(short caja = 0, bool esPresupuesto = false);

        /// <summary>
        /// Chequeras disponibles (cuentas no-divisas) con próximo número calculado en memoria.
        /// </summary>
        Task<List<ChequeraOpcionDTO>> ObtenerChequerasAsync();

        Task<List<TarjetaOpcionDTO>> ObtenerTarjetasAsync();

        /// <summary>Tipos de pago de Tesorería (Tipo_Pago).</summary>
        Task<List<TipoPagoOpcionDTO>> ObtenerTiposPagoAsync();

        /// <summary>Cuentas de plan descendente del usuario (CUEDES=true, UNINEG=usuario) para descuentos/reclasificación.</summary>
        Task<List<CuentaDescuentoOpcionDTO>> ObtenerCuentasDescuentoAsync();

        /// <summary>Cuentas contables imputables del plan (Plancuentas) con la moneda de cada una, para el aplicado al cliente.</summary>
        Task<List<CuentaImputableOpcionDTO>> ObtenerCuentasImputablesAsync();

        /// <summary>Centros de costo activos de la unidad de negocio del usuario (para imputar el pago/cobro).</summary>
        Task<List<CentroCostoOpcionDTO>> ObtenerCentrosCostoAsync();

        /// <summary>Cupones de tarjeta pendientes de liquidar en Tesorería (cartera).</summary>
        Task<List<CuponLiquidacionItemDTO>> ObtenerCuponesCarteraAsync(int turnoCaja = 0);

        /// <summary>Calcula retenciones con fórmulas configuradas.</summary>
        Task<RetencionCalculoResponseDTO> CalcularRetencionesAsync(RetencionCalculoRequestDTO request);

        /// <summary>
        /// Reglas de descuentos en cobranzas (tabla DESCUENTOS_COBRANZAS) para el cliente,
        /// filtradas por tipo de cuenta, propias de la cuenta o generales.
        /// </summary>
        Task<List<DescuentoCobranzaReglaDTO>> ObtenerReglasDtoCobranzasAsync(int cuenta);
    }
}
