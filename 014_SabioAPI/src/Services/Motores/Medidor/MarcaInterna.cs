namespace SabioAPI.Services.Motores.Medidor;

/// <summary>Cómo le fue a una marca en el servidor del marcer: su estado HTTP, la dirección y el principio de la respuesta.</summary>
public class MarcaInterna
{
    public bool Ok { get; set; }

    public string? Error { get; set; }

    public string? Detalle { get; set; }

    public string BodyCorto { get; set; } = string.Empty;

    /// <summary>El estado HTTP de la respuesta; 0 si no hubo respuesta.</summary>
    public int Status { get; set; }

    public string? Url { get; set; }

    /// <summary>La pantalla marcada (el Location de la respuesta), si el servidor la dice.</summary>
    public string? HrefPantalla { get; set; }
}
