namespace RalbeTia.Sdk.Multimodal;

/// <summary>Clase de archivo adjunto al turno.</summary>
public enum AgentAttachmentKind
{
    Audio,
    Document,
    Documento,
    Enlace,
    Excel,
    File,
    Image,
    Imagen,
    Medio,
    Pdf,
    Voice,
}
