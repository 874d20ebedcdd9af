using QuataTia.DTOs.CRM;

namespace SabioAPI.Interfaces.CRM;

/// <summary>
/// Escritura de las relaciones del CRM, replicando las ramas sabias del
/// frontend marketing: crear, editar e informar, con su delegación automática.
/// </summary>
public partial interface ICRMTicketsService
{
    /// <summary>
    /// Envía por WhatsApp un archivo que ya está en el disco de attachments.
    /// Si el canal rechaza el envío, el archivo queda guardado igual y se
    /// manda su descripción en texto: el histórico no depende de la entrega.
    /// Una nota interna sólo se guarda.
    /// </summary>
    Task<CrmEnvioMensajeResultado> EnviarArchivoAsync(
        int ticketNumero,
        int agenteNumero,
        byte[] mediaBytes,
        string fileName,
        string? texto,
        string? tipomediaNombre,
        bool notaInterna,
        string? aliasForzado = null,
        string? replyToPlatformMessageId = null);
}
