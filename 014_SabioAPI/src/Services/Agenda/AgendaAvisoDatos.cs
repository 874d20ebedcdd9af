/*
 * Immutable records: one groups an agenda notice's moment, title, three timestamps and optional
 * texts; the other pairs two nullable strings.
 */
namespace SabioAPI.Services.Agenda;

public sealed record AgendaAvisoDatos(
    AgendaMomentoAviso Momento,
    string Titulo,
    DateTime Cuando,
    DateTime Fin,
    DateTime Ahora,
    string? Notas,
    string? Reunion,
    string? DeParte,
    string? Sobre,
    string? Repeticion);

public sealed record AgendaAvisoRedactado(string? Celular, string? WhatsApp);
