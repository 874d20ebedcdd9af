using QuataTia.DTOs.Mail;

namespace SabioAPI.Interfaces;

/// <summary>
/// Outgoing mail through SES, either over its API or through a dedicated SMTP account.
/// </summary>
public interface IFenriTecSender
{
    /// <summary>
    /// Whether sending is configured at all; TieneSmtpSes only covers the dedicated account.
    /// </summary>
    bool IsConfigured { get; }

    /// <summary>
    /// Hay credenciales SMTP para SES — el aviso automático sale por la cuenta dedicada
    /// solo si están todas. Si no, SendAvisoEventoAsync cae al envío común por API.
    /// </summary>
    bool TieneSmtpSes { get; }

    /// <summary>
    /// Compara en tiempo constante contra FenriTec:ApiKey.
    /// False si no se configuró la llave o si el valor no coincide.
    /// </summary>
    bool ApiKeyValida(string provided);

    /// <summary>
    /// Le pregunta a la lista de eliminados de SES cuáles de los destinos ya están vetados —
    /// consulta viva, no toca la cuota de envío. El front la usa para deshabilitar "Enviar"
    /// cuando la selección contiene alguno.
    /// </summary>
    Task<List<FenriTecSuprimidoDTO>> SuprimidosAsync(
        IEnumerable<string> mails,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The common send, used for everything that is not an automatic event notice.
    /// </summary>
    Task<FenriTecEnviarResponseDTO> SendAsync(
        FenriTecEnviarRequestDTO request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// El aviso automático de eventos, con la identidad de la cuenta dedicada
    /// (FenriTec:SmtpFrom): el mismo envío de SendAsync, pero rastreado como aviso.
    /// Sale por la cuenta dedicada solo si están todas sus credenciales;
    /// si no, cae al envío común.
    /// </summary>
    Task<FenriTecEnviarResponseDTO> SendAvisoEventoAsync(
        FenriTecEnviarRequestDTO request,
        CancellationToken cancellationToken = default);
}
