using QuataTia.DTOs.Agenda;

namespace SabioAPI.Services.Agenda.Mail;

/// <summary>
/// Uno de los remitentes que escriben a un buzón.
/// </summary>
/// <param name="Direccion">La dirección del remitente.</param>
/// <param name="Nombre">Cómo se nombra el remitente.</param>
/// <param name="Cantidad">Cuántos mensajes suyos hubo.</param>
/// <param name="NoLeidos">Mensajes sin abrir.</param>
/// <param name="EnOtros">Mensajes que quedaron en "Otros".</param>
/// <param name="Asuntos">Asuntos de sus mensajes.</param>
/// <param name="Categorias">Las categorías de sus mensajes, con cuántos hay en cada una.</param>
public sealed record MailRemitente(
    string Direccion,
    string Nombre,
    int Cantidad,
    int NoLeidos,
    int EnOtros,
    List<string> Asuntos,
    Dictionary<string, int> Categorias);

/// <summary>
/// Los remitentes sacados de los mensajes de un buzón, con las etiquetas de la cuenta.
/// </summary>
/// <param name="Propia">La dirección de la cuenta que pidió esto.</param>
/// <param name="Mensajes">Cuántos mensajes se revisaron.</param>
/// <param name="Lista">Los remitentes.</param>
/// <param name="Etiquetas">Las etiquetas de la cuenta.</param>
/// <param name="Auto">Si la vuelta llegó completa.</param>
public sealed record MailRemitentes(
    string Propia,
    int Mensajes,
    List<MailRemitente> Lista,
    List<MailEtiquetaDTO> Etiquetas,
    bool Auto);
