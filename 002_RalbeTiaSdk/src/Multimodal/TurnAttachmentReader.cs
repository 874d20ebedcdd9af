namespace RalbeTia.Sdk.Multimodal;

public sealed class TurnAttachmentReader
{
}
