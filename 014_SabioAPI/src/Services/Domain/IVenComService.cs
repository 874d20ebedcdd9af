using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.ComprobantesNoCon;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Entry point for sales vouchers. It supplies the per-voucher configuration, calculates
    /// article lines for non-accounting vouchers, and serves the serial, voucher-book and
    /// delivery-locality lookups. GetConfigAsync returns null for an unknown code and throws
    /// InvalidOperationException when the voucher needs NIV1 or NIV2 defined, so callers must
    /// handle both outcomes. For ObtenerSerialesDisponiblesAsync, deposit 0 means all deposits, and
    /// only serials in the available state are returned. ObtenerTalonariosAsync selects every
    /// voucher book by default; titular 0 is the default holder.
    /// </summary>
    public interface IVenComService
    {
        // ============================================================
        // CONFIGURACIÓN DINÁMICA
        // ============================================================

        /// <summary>
        /// Obtiene la configuración de un comprobante específico
        /// </summary>
        /// <param name="codigoComprobante">Código del comprobante (FAC, FCPRE, NTAV, etc.)</param>
        /// <returns>Configuración completa del comprobante o null si no existe</returns>
        /// <exception cref="InvalidOperationException">Si el comprobante requiere definir NIV1/NIV2</exception>
        Task<ComprobanteConfigDTO?> GetConfigAsync(string codigoComprobante);

        // ============================================================
        // CÁLCULOS DE ARTÍCULOS - NO CONTABLE
        // ============================================================

        /// <summary>
        /// Calcula un artículo para comprobantes NO CONTABLES (COMPRO_N, DETAL_N, DETAL_D, DETAL_V, CARATS_N)
        /// </summary>
        /// <param name="request">Request con datos del artículo y cliente</param>
        /// <returns>Response con todos los datos de la línea calculada</returns>
        Task<CalcularArticuloResponse> CalcularArticuloAsync(CalcularArticuloRequest request);

        // ============================================================
        // CONSULTAS AUXILIARES
        // ============================================================

        /// <summary>
        /// Obtiene seriales disponibles de un artículo en estado DISPO (Disponible).
        /// Usado cuando artSerie = "S" (selección manual).
        /// </summary>
        /// <param name="codart">Código del artículo</param>
        /// <param name="deposito">Depósito (0 = TODOS)</param>
        /// <returns>Lista de seriales disponibles ordenados por fecha de ingreso</returns>
        Task<List<SerialDisponibleDTO>> ObtenerSerialesDisponiblesAsync(string codart, short deposito);

        // ============================================================
        // TALONARIOS
        // ============================================================

        /// <summary>
        /// Obtiene las especificaciones de talonario para un comprobante.
        /// Auto-selecciona todos los talonarios por default según DETAL_CTAL.PRG
        /// </summary>
        Task<TalonariosVenComResponse> ObtenerTalonariosAsync(string codigoComprobante, int nroCuenta, int titular = 0);

        /// <summary>
        /// Obtiene el listado de localidades de entrega (equivalente VFP: GetLocEntregaB → execpag(47)/(98))
        /// </summary>
        Task<List<LocalidadEntregaDTO>> ObtenerLocalidadesEntregaAsync();

    }
}
