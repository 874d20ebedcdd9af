using Comunes.Models.Cuentas;
using QuataTia.DTOs.Cuentas;
using QuataTia.DTOs.Cuentas.ABM;
using QuataTia.DTOs.DTOModels;
using SabioAPI.Services;

namespace SabioAPI.Interfaces
{
    /// <summary>
    /// Contract for customer and supplier accounts, covering the legacy queries and the ABM screen.
    /// </summary>
    public interface ICuentasService
    {
        Task<ObtenerCuentasResponseDTO> ObtenerCuentasAsync();
        Task<ObtenerCuentasResponseDTO> ObtenerCuentaAsync(int id);
        Task<ResponseModelDTO> ModificarCuentaAsync(CuentaDTO cuenta);
        Task<ResponseModelDTO> RegistrarCuentaAsync(CuentaDTO cuenta);
        Task<ResponseModelDTO> BorrarCuentaAsync(int id);
        Task<List<CuentaClienteDTO>> ObtenerClientesAsync();

        /// <summary>
        /// Obtiene cuentas filtradas por tipo de cuenta (tipcue).
        /// Usado por la pantalla de carga factura compra (tipcue=4).
        /// </summary>
        Task<List<CuentaClienteDTO>> ObtenerCuentasPorTipoAsync(short tipcue);

        Task<CuentaClienteDTO> ObtenerClienteByIdAsync(int id);
        /// <summary>
        /// numCta selects the account whose current-account movements are filtered by filtros.
        /// </summary>
        Task<List<MovimientoCtaCte>> ObtenerMovCtasAsync(FiltroCtaCtesModel filtros, int numCta);

        // ===== ABM de Cuentas — consultas / catálogo =====
        Task<CuentaABMListadoResponseDTO> ConsultarABMAsync(CuentaABMFiltrosDTO filtros);
        /// <summary>
        /// Returns null when no account matches numInt, so callers must handle the missing case.
        /// </summary>
        Task<CuentaABMDetalleDTO?> ObtenerDetalleABMAsync(int numInt);
        Task<CuentaABMLookupsDTO> ObtenerLookupsABMAsync();

        // ===== ABM de Cuentas — escrituras (grabar / eliminar / reserva de número) =====
        Task<CuentaABMResponseDTO> GrabarABMAsync(CuentaABMGrabarRequestDTO request);

        /// <summary>
        /// Graba un lote de filas de cuentas (importación/alta masiva o alta manual).
        /// - <c>estado</c> en un valor de importación: alta masiva.
        /// - otro valor (típicamente <c>LoteEstado.Default</c>): alta manual o CSV de altas.
        /// </summary>
        Task<LoteResultado> GrabarTandaAsync(
            IReadOnlyList<CuentaLoteFila> filas,
            LoteEstado estado,
            System.Threading.CancellationToken cancellationToken = default);

        /// <summary>
        /// useCaseElim is passed through unchanged to the delete operation alongside the account
        /// key.
        /// </summary>
        Task<CuentaABMResponseDTO> EliminarABMAsync(int numInt, string useCaseElim);
        /// <summary>
        /// numIntExcluir leaves the account being edited out of the check, so saving it does not
        /// count itself as a duplicate.
        /// </summary>
        Task<int> ValidarCuitDuplicadoABMAsync(string cuit, short tipo, int numIntExcluir);

        // ===== ABM de Cuentas — AFIP auto-fill + alta rápida =====
        Task<CuentaABMInscripcionAfipDTO> ConsultarInscripcionAfipABMAsync(string cuit);
        /// <summary>
        /// Datos para cargar en alta rápida y picklists.
        /// </summary>
        Task<CuentaAltaRapidaDatosDTO> ObtenerDatosAltaRapidaAsync(short tipcue);
        /// <summary>
        /// sexo is sent together with dni because the lookup takes both values.
        /// </summary>
        Task<CuentaAltaRapidaDniDTO> BuscarDniEnArcaAsync(string dni, string sexo);
        Task<CuentaAltaRapidaResponseDTO> AltaRapidaAsync(CuentaAltaRapidaRequestDTO request);

        // ===== ABM de Cuentas — próximo número en alta rápida =====
        Task<int> ObtenerProximoNumeroABMAsync(short tipo);

        // ===== ABM de Cuentas — imagen individual =====
        Task<CuentaABMImagenResponseDTO> ObtenerImagenCuentaABMAsync(int numInt);
        Task<CuentaABMResponseDTO> GuardarImagenCuentaABMAsync(CuentaABMImagenDTO dto);
        Task<CuentaABMResponseDTO> EliminarImagenCuentaABMAsync(int numInt);

        // ===== ABM de Cuentas — padrón IIBB por CUIT =====
        Task<List<CuentaABMPadronIibbItemDTO>> ObtenerPadronIibbPorCuitABMAsync(string cuit);

        // ===== ABM de Cuentas — domicilios + padrón IIBB por cuenta =====
        Task<List<CuentaABMDomicilioItemDTO>> ObtenerDomiciliosCuentaABMAsync(int numInt);
        Task<CuentaABMResponseDTO> GrabarDomicilioCuentaABMAsync(int numInt, CuentaABMDomicilioItemDTO item);
        /// <summary>
        /// Domiciles are keyed by the account plus their own number, so both are needed to delete
        /// one.
        /// </summary>
        Task<CuentaABMResponseDTO> EliminarDomicilioCuentaABMAsync(int numInt, int numeroDomicilio);
        Task<CuentaABMResponseDTO> GrabarPadronIibbCuentaABMAsync(CuentaABMPadronIibbItemDTO item);
        /// <summary>
        /// Padrón IIBB rows are identified by jurisdiction, CUIT and start date together; all three
        /// must match to delete.
        /// </summary>
        Task<CuentaABMResponseDTO> EliminarPadronIibbCuentaABMAsync(int jurisd, string cuit, DateTime vigdsd);
    }
}
