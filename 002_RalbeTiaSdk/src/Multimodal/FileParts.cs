namespace RalbeTia.Sdk.Multimodal;

public sealed record AgentAttachment(
    AgentAttachmentKind Kind,
    string FileName,
    string MimeType,
    string Base64Content)
{
    // contenido ya subido al store compartido.
    public bool Subido { get; init; }
}

// resultado de leer un buffer del lado servidor.
public sealed record AttachmentReading(bool Success, string Text, string? Error = null)
{
    /// <summary>
    /// A successful reading always has a null Error.
    /// </summary>
    public static AttachmentReading Ok(string text) => new(true, text);
    /// <summary>
    /// A failed reading carries empty text, never null, so callers can use Text without a null
    /// check.
    /// </summary>
    public static AttachmentReading Failed(string error) => new(false, string.Empty, error);
}
