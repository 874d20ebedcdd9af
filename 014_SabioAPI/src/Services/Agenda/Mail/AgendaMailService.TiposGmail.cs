/*
 * Declares private nested types for the mail service: a mutable holder pairing an optional string
 * with a UTC expiry, and immutable records for a change with before and after collections,
 * unsubscribe targets, and a summarized message.
 */
using System.Net.Http.Headers;
using Microsoft.Extensions.Options;
using MimeKit;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.Agenda.Mail;

public sealed partial class AgendaMailService : ServiceErrorBase, IAgendaMailService
{
    private sealed class VigiaGmail
    {
        public string? Historial { get; set; }
        public DateTime VenceUtc { get; set; }
    }
    private sealed record CambioGmail(
        string Id,
        IReadOnlyCollection<string> Antes,
        IReadOnlyCollection<string> Despues,
        bool? Otros);
    private sealed record Desuscripcion(
        string? Https,
        string? Mailto,
        bool UnClic)
    {
        /// <summary>
        /// True when either target is present, so one missing target still counts; UnClic has no
        /// effect on it.
        /// </summary>
        public bool Hay => Https is not null || Mailto is not null;
    }
    private sealed record Revisado(
        string Id,
        string Direccion,
        string Nombre,
        string Asunto,
        bool Leido,
        DateTime Fecha,
        bool Otros);
}
