using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Reportes;
using QuataTia.DTOs.Tesoreria;

namespace SabioAPI.Services.Domain;

/// <summary>Servicio de Cajas (turnos, planilla, arqueo, traspasos).</summary>
public interface ICajasService
{
    Task<CajasLookupsDTO> ObtenerLookupsAsync();

    Task<CajasPermisosDTO> ObtenerPermisosAsync();

    // Consultas
    Task<CajasTurnoConsultaDTO> ConsultarAsync(CajasTurnoFiltrosDTO filtros);

    Task<CajasDetalleConsultaDTO> ConsultarDetalleAsync(CajasDetalleFiltrosDTO filtros);

    /// <summary>
    /// When presup and nroCajaDest are omitted they default to false and 0, so callers that pass
    /// only the shift number get that default lookup.
    /// </summary>
    Task<CajasOrigenesTraspasoDTO> ConsultarOrigenesTraspasoAsync(int nroTurno, bool presup = false, short nroCajaDest = 0);

    /// <summary>
    /// Consulting, saving (GrabarBilletesAsync) and printing (ImprimirBilletesAsync) banknotes all
    /// take the same CajasBilletesRequestDTO, so a field added for one of them reaches the other
    /// two.
    /// </summary>
    Task<CajasBilletesDTO> ConsultarBilletesAsync(CajasBilletesRequestDTO request);

    // Escritura de turno
    Task<CajasAbrirResponseDTO> AbrirTurnoAsync(CajasAbrirRequestDTO request);

    /// <summary>
    /// Closing and reopening a shift return only the generic ResponseModelDTO, with no shift data,
    /// unlike AbrirTurnoAsync.
    /// </summary>
    Task<ResponseModelDTO> CerrarTurnoAsync(CajasCerrarRequestDTO request);

    Task<ResponseModelDTO> ReabrirTurnoAsync(CajasReabrirRequestDTO request);

    Task<ResponseModelDTO> ArquearAsync(CajasArqueoRequestDTO request);

    /// <summary>
    /// The quick transfer returns the same CajasTraspasoResponseDTO as the detailed one, so callers
    /// can handle both results with the same code.
    /// </summary>
    Task<CajasTraspasoResponseDTO> TraspasoRapidoAsync(CajasTraspasoRapidoRequestDTO request);

    Task<CajasTraspasoResponseDTO> TraspasoDetalladoAsync(CajasTraspasoDetalladoRequestDTO request);

    Task<ResponseModelDTO> GrabarBilletesAsync(CajasBilletesRequestDTO request);

    // Reportes
    Task<ReporteArchivoDTO> ImprimirBilletesAsync(CajasBilletesRequestDTO request);

    Task<ReporteArchivoDTO> ImprimirPlanillaAsync(CajasImprimirRequestDTO request);

    Task<ReporteArchivoDTO> ImprimirTraspasoAsync(CajasImprimirTraspasoRequestDTO request);

    Task<ReporteArchivoDTO> ImprimirDetalleAsync(CajasImprimirDetalleRequestDTO request);

    /// <summary>
    /// Agrega un movimiento "de planilla" manual al turno.
    /// Solo para turnos abiertos; inserta el movimiento, recalcula totales del turno y deja un log.
    /// </summary>
    Task<CajasAbrirResponseDTO> AgregarMovimientoAsync(CajasAgregarMovimientoRequestDTO request);

    /// <summary>
    /// Elimina un movimiento de planilla de un turno abierto, recalcula los totales y deja un log.
    /// </summary>
    Task<ResponseModelDTO> EliminarMovimientoAsync(CajasEliminarMovimientoRequestDTO request);

    /// <summary>
    /// Bulk collection has its own request and response types and does not reuse the
    /// single-movement DTOs.
    /// </summary>
    Task<CajasCobrarMasivoResponseDTO> CobrarMasivoAsync(CajasCobrarMasivoRequestDTO request);

    /// <summary>
    /// Exporta el listado de turnos (cabeceras) consultado por
    /// <c>ConsultarAsync</c> con los mismos filtros a Excel/PDF.
    /// </summary>
    Task<ReporteArchivoDTO> ImprimirExportacionAsync(CajasImprimirExportacionRequestDTO request);
}
