namespace RalbeTia.Sdk.Configuration;

/// <summary>Adjuntos del chat: si se aceptan y cuántos y de qué tamaño.</summary>
public sealed class MultimodalOptions
{
    public bool Habilitado { get; set; } = true;

    public int MaxAdjuntos { get; set; } = 10;

    /// <summary>Tope de un adjunto que viaja dentro del pedido.</summary>
    public int MaxBytesPorAdjunto { get; set; } = 10 * 1024 * 1024;

    /// <summary>Tope de un adjunto subido por partes al store compartido.</summary>
    public long MaxBytesPorAdjuntoSubido { get; set; } = 100L * 1024 * 1024;

    /// <summary>Tope de bytes descomprimidos de un ZIP adjunto (guarda contra bombas).</summary>
    public int MaxBytesZipDescomprimido { get; set; } = 30 * 1024 * 1024;
}
