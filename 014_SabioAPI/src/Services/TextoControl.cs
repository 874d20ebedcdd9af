namespace SabioAPI.Services;

/// <summary>Letra de comprobante (A, B, C, E, M) como la leen los importadores.</summary>
public enum TextoControlTextoBA
{
    A,
    B,
    C,
    E,
    M
}

/// <summary>Normalización de textos guardados en campos de ancho fijo.</summary>
public static class TextoControl
{
    /// <summary>Texto sin espacios a los lados y en mayúsculas; null es "".</summary>
    public static string limpio(string? texto) => (texto ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// Los <paramref name="cantidad"/> primeros caracteres del texto limpio (cortado a
    /// <paramref name="largo"/>) leídos como letra; una letra desconocida o vacía es A.
    /// </summary>
    public static TextoControlTextoBA robusto(string? texto, int largo, int cantidad)
    {
        string t = limpio(texto);
        if (t.Length > largo) t = t[..largo];
        if (t.Length > cantidad) t = t[..cantidad];
        return Enum.TryParse(t, true, out TextoControlTextoBA letra) && Enum.IsDefined(letra) && !int.TryParse(t, out _)
            ? letra
            : TextoControlTextoBA.A;
    }
}
