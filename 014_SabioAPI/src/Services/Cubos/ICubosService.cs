/*
 * Declares the contract of the OLAP cube service. It covers the catalogue, pivot queries and
 * member lists, cancellation and finish notices, and saving, importing and deleting designs. It
 * also covers Excel export, drill-down detail, per-design scheduled sends, comparison with the
 * previous year, and cube administration. Eight methods accept a CancellationToken. Only
 * ArmarEnvioAsync and CompararConAnioAnteriorAsync take the company alias as an argument.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using SabioAPI.Services.Comprobantes;
using QuataTia.DTOs.Cubos;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;
using System.Text.Json;
using SabioAPI.Services.Agenda;
using SabioAPI.Services.Agenda.Automatizaciones;

namespace SabioAPI.Services.Cubos;

public interface ICubosService
{
    Task<CubosCatalogoDTO> ObtenerCatalogoAsync();

    Task<PivotResultadoDTO> ConsultarAsync(PivotConsultaRequestDTO request, CancellationToken cancellationToken);

    Task<CuboMiembrosDTO> ObtenerMiembrosAsync(CuboMiembrosRequestDTO request, CancellationToken cancellationToken);

    /// <summary>
    /// Takes the same request type as ConsultarAsync, so the caller identifies the query to cancel
    /// with the same data.
    /// </summary>
    Task<ResponseModelDTO> CancelarAsync(PivotConsultaRequestDTO request);

    Task<CuboAvisoDTO> AvisarAlTerminarAsync(CuboAvisoRequestDTO request);

    Task<CuboGuardarDisenoDTO> GuardarDisenoAsync(CuboGuardarDisenoRequestDTO request);

    Task<ResponseModelDTO> EliminarDisenoAsync(int numero);

    Task<CuboDisenoDTO> ImportarDisenoAsync(CuboImportarDisenoRequestDTO request);

    Task<CuboArchivoDTO> ExcelAsync(CuboExcelRequestDTO request, CancellationToken cancellationToken);

    Task<CuboDetalleDTO> DetalleAsync(CuboDetalleRequestDTO request, CancellationToken cancellationToken);

    /// <summary>
    /// Sends are looked up, saved, removed and tested by design number.
    /// </summary>
    Task<CuboEnvioRespuestaDTO> ObtenerEnvioAsync(int diseno);

    Task<CuboEnvioRespuestaDTO> GuardarEnvioAsync(CuboEnvioRequestDTO request);

    Task<ResponseModelDTO> QuitarEnvioAsync(int diseno);

    Task<CuboEnvioRespuestaDTO> ProbarEnvioAsync(CuboEnvioRequestDTO request, CancellationToken ct);

    Task<CuboEnviosAgendaDTO> ListarEnviosAsync();

    /// <summary>
    /// Builds one send of a design for a given slot time. The prueba flag marks it as a test run.
    /// </summary>
    Task<AutomatizacionArmado> ArmarEnvioAsync(string alias, int diseno, CuboEnvioConfigDTO config, DateTime turno, bool prueba, CancellationToken ct);

    /// <summary>
    /// Compares the desde–hasta range of a design with the previous year. The esperarCarga flag is
    /// passed in by the caller.
    /// </summary>
    Task<CuboComparacion> CompararConAnioAnteriorAsync(string alias, int diseno, DateTime desde, DateTime hasta, bool esperarCarga, CancellationToken ct);

    Task<CubosAdminDTO> ListarCubosAdminAsync();

    Task<CuboAdminDetalleDTO> ObtenerCuboAdminAsync(string codigo);

    Task<CuboAdminDetalleDTO> GuardarCuboAsync(CuboGuardarRequestDTO request);

    Task<CuboEliminadoDTO> EliminarCuboAsync(string codigo);

    Task<CuboProbarDTO> ProbarCuboAsync(CuboProbarRequestDTO request, CancellationToken ct);

    Task<CuboCorregirDTO> CorregirCuboAsync(CuboCorregirRequestDTO request);

    Task<CuboArchivoDTO> ExportarCuboAsync(string codigo);

    Task<CuboImportadoDTO> ImportarCuboAsync(CuboImportarRequestDTO request);

    /// <summary>
    /// The action is given as a free string next to the request DTO.
    /// </summary>
    Task<CuboAdminDetalleDTO> AccionDisenoAsync(string accion, CuboDisenoAccionRequestDTO request);
}
