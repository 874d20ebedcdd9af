/*
 * Manages automations: listing, saving, activating, deleting, testing and inspecting them by a
 * string codigo. The request-style members take no alias. CerrarCorridaAsync, RevisarAsync,
 * ActualizarEscuchasAsync and AtenderEventosAsync each receive an explicit alias.
 */
using QuataTia.DTOs.Agenda;

namespace SabioAPI.Services.Agenda.Automatizaciones
{
    public interface IAutomatizacionesService
    {
        Task<AutomatizacionesDTO> ObtenerAsync();
        Task<AutomatizacionEntradasDTO> EntradasInformeAsync(int informe);
        Task<AutomatizacionRespuestaDTO> GuardarAsync(AutomatizacionGuardarRequestDTO request);
        Task<AutomatizacionRespuestaDTO> ActivarAsync(AutomatizacionActivarRequestDTO request);
        Task<AutomatizacionRespuestaDTO> EliminarAsync(string codigo);
        Task<AutomatizacionRespuestaDTO> ProbarAsync(AutomatizacionGuardarRequestDTO request, CancellationToken ct);
        Task<AutomatizacionAudienciaDTO> AudienciaAsync(AutomatizacionGuardarRequestDTO request);
        Task<AutomatizacionDetalleDTO> DetalleAsync(string codigo);
        Task<AutomatizacionCorridaDTO> CorridaAsync(string codigo, string chatId);
        Task CerrarCorridaAsync(string alias, string codigo, AutomatizacionCorridaFin fin);
        /// <summary>
        /// Takes the current time in UTC and returns a nullable DateTime, so a null result is
        /// distinct from any returned instant.
        /// </summary>
        Task<DateTime?> RevisarAsync(string alias, DateTime ahoraUtc, CancellationToken ct);
        Task ActualizarEscuchasAsync(string alias, CancellationToken ct);
        Task AtenderEventosAsync(string alias, IReadOnlyList<AutomatizacionEvento> eventos, CancellationToken ct);
        /// <summary>
        /// Returns named tuples of NUMERO, NOMBRE and LOGIN instead of a DTO.
        /// </summary>
        Task<IReadOnlyList<(int NUMERO, string NOMBRE, string LOGIN)>> UsuariosAsync();
    }
}
