/*
 * Carries a mailbox search by question: the request holds the question and an optional Kql, and
 * the reply is a message list plus the Kql used and an explanation.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Agenda;

public class MailBuscarIaRequestDTO
{
    public string Buzon { get; set; } = string.Empty;
    public string Pregunta { get; set; } = string.Empty;
    public string? Kql { get; set; }

    public MailBuscarIaRequestDTO() { }
}

public class MailBuscarIaDTO : MailListaDTO
{
    // Con qué búsqueda se obtuvieron los mensajes.
    public string Kql { get; set; } = string.Empty;
    public string? Explicacion { get; set; }

    public MailBuscarIaDTO() { }
}
