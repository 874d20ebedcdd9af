/*
 * The CRM mail channel: new messages are announced by mailbox and message id, tickets are created
 * from a message, replies and new writes go out per ticket, and state can be forgotten per alias
 * or per ticket.
 */
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM
{
    public interface ICrmMailCanal
    {
        void Nuevos(string alias, int usuario, IReadOnlyList<(string Buzon, string MensajeId)> nuevos);

        /// <summary>
        /// usuarioManual defaults to null and comes after the token, so it has to be passed by
        /// position after ct or by name.
        /// </summary>
        Task<TicketDesdeMailResponseDTO> IngresarAsync(string alias, string buzon, string mensajeId, int? agenteNumero,
            string link, CancellationToken ct = default, int? usuarioManual = null);

        /// <summary>
        /// Synchronous check that takes a ticket number and an id string.
        /// </summary>
        bool SeContestaPorMail(string alias, int ticketNumero, string ultimoIdConCanal);

        Task<(bool Ok, string Error)> ResponderAsync(string alias, int ticketNumero, string texto, string firma, CancellationToken ct = default);

        Task<(bool Ok, string Error)> EscribirAsync(string alias, int ticketNumero, string para, string texto, string firma,
            string? asunto = null, CancellationToken ct = default);

        Task<string> DireccionDeRespuestaAsync(string alias);

        /// <summary>
        /// Synchronous lookup whose int? return allows null.
        /// </summary>
        int? TicketDeConversacion(string alias, string conversacionId);

        void Olvidar(string alias);

        void OlvidarTicket(string alias, int ticketNumero);

        Task RevisarAsync(string alias, CancellationToken ct);
    }
}
