using QuataTia.DTOs.Agenda;

namespace SabioAPI.Services.Agenda.Mail
{
    /// <summary>
    /// Un correo del inbox tal como se le enseña al modelo para ordenar: el remitente separado
    /// en dirección y nombre, el asunto, un fragmento del mensaje, si va a «Otros», sus
    /// categorías, si está leído y la fecha.
    /// </summary>
    public sealed record MailParaOrdenar(
        string Id, string Direccion, string Nombre, string Asunto, string Vista,
        bool Otros, List<string> Categorias, bool Leido, DateTime Fecha);

    /// <summary>
    /// Estado de orden de una cuenta: etiqueta propia, si el orden es automático, las
    /// etiquetas y la memoria por remitente.
    /// </summary>
    public sealed record MailOrdenEstado(
        string CuentaId, string Propia, bool Auto, List<MailEtiquetaDTO> Etiquetas,
        IReadOnlyDictionary<string, MailRecuerdo> Memoria);

    /// <summary>
    /// Lo que se recuerda de un remitente: si va a «Otros», su etiqueta, si está confirmada,
    /// las veces confirmadas y si tiene ya regla aparte.
    /// </summary>
    public sealed record MailRecuerdo(
        bool Otros, string Etiqueta, bool Confirmado, int Veces, bool Regla);
}
