/*
 * Ticket closing and its survey: closing and discarding are synchronous void calls keyed by ticket
 * number. Survey answers arrive by conversation id with text and a button id.
 */
namespace SabioAPI.Services.CRM
{
    public interface ICrmCierre
    {
        void AlCerrar(string alias, int ticketNumero);

        Task<bool> TomarRespuestaEncuestaAsync(string alias, string conversacionId,
            string texto, string botonId, CancellationToken ct = default);

        void DescartarEncuesta(string alias, int ticketNumero);
    }
}
