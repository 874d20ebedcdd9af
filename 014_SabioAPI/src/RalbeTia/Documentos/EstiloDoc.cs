namespace SabioAPI.RalbeTia.Documentos;

/// <summary>
/// La paleta con que salen los documentos de Sabio, en hexadecimal RGB.
/// </summary>
public static class EstiloDoc
{
    /// <summary>
    /// Values carry no leading '#', as six hex digits for the document writer.
    /// </summary>
    public const string Acento = "1F3A5F";   // el azul
    public const string Texto = "1F2937";
    public const string Fuerte = "111827";
    public const string Suave = "6B7280";
    public const string Linea = "D9DEE5";
    public const string Fondo = "F2F5F9";
    public const string Cebra = "F8FAFC";
    public const string Link = "2563EB";

    /// <summary>
    /// Status colours map to the tones in DelTono: ok, warn and danger.
    /// </summary>
    public const string Bien = "15803D";
    public const string Atencion = "B45309";
    public const string Mal = "B91C1C";

    /// <summary>El color de un tono («ok», «warn», «danger»), o null si no tiene uno.</summary>
    public static string? DelTono(string? tono) => tono?.Trim().ToLowerInvariant() switch
    {
        "ok" => Bien,
        "warn" => Atencion,
        "danger" => Mal,
        _ => null,
    };
}
