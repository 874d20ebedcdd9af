namespace RalbeTia.Sdk.Multimodal;

/// <summary>
/// Traduce un adjunto del turno a texto que el agente pueda leer: la imagen a una descripción, el
/// audio o video a su transcripción y el documento a su texto. Lo implementa el host.
/// </summary>
public interface IAttachmentInterpreter
{
    /// <summary>Lee el adjunto; un fallo vuelve como <see cref="AttachmentReading.Failed"/>, no vacío.</summary>
    Task<AttachmentReading> ReadAsync(
        AgentAttachment attachment,
        string userQuestion,
        CancellationToken cancellationToken);
}
