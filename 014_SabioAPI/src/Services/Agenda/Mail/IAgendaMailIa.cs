/*
 * Covers the AI-assisted mail features: an availability check, then request, sorting, search and
 * waiting-list calls. Each of those calls takes a CancellationToken and names a mailbox by a buzon
 * string.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;
using QuataTia.DTOs.Agenda;

namespace SabioAPI.Services.Agenda.Mail
{
    public interface IAgendaMailIa
    {
        Task<bool> DisponibleAsync();
        Task<MailIaDTO> PedirAsync(MailIaRequestDTO request, CancellationToken ct);
        Task<MailOrdenDTO> OrdenarAsync(string buzon, CancellationToken ct);
        Task<MailBuscarIaDTO> BuscarAsync(MailBuscarIaRequestDTO request, CancellationToken ct);
        Task<MailListaDTO> EsperandoAsync(string buzon, CancellationToken ct);
    }
}
