namespace SabioAPI.Configuration;

/// <summary>
/// Encabezados HTTP personalizados (mayúsculas, estilo X-*).
/// </summary>
public static class SabioHttpHeaders
{
    /// <summary>Contexto del caso de uso / formulario (cadena; HEB02341 y trazas).</summary>
    public const string UseCaseContext = "X-Sabio-UseCase-Context";

    /// <summary>Acción del caso de uso (cadena; HEB02341 y trazas).</summary>
    public const string UseCaseAction = "X-Sabio-UseCase-Action";
}
