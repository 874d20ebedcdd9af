/*
 * Holds an immutable result that pairs a message with a label and four flags.
 */
namespace SabioAPI.Services.Agenda.Mail;

/// <summary>
/// As a sealed positional record, instances compare by value across all six members.
/// </summary>
public sealed record MailDecision(
    MailParaOrdenar Mensaje,
    bool Decidido,
    bool Otros,
    string Etiqueta,
    bool Responder,
    bool Recordar);
