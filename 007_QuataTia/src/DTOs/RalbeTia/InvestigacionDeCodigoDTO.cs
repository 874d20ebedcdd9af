namespace QuataTia.DTOs.RalbeTia;

/// <summary>
/// Lo que el usuario le puede preguntar a la IA sobre el código del CORE.
/// </summary>
public class InvestigacionDeCodigoPedidoDTO
{
    public string Pregunta { get; set; } = string.Empty;
    // Opcional. En qué está parado, por si eso sirve para entender la pregunta.
    public string? Contexto { get; set; }
}

/// <summary>
/// Lo que la IA deja en pantalla: la explicación y la versión del código que vio.
/// </summary>
public class InvestigacionDeCodigoRespuestaDTO
{
    /// <summary>
    /// Empty rather than null when there is no explanation, so check Error to tell a failure apart.
    /// </summary>
    public string Explicacion { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string? Error { get; set; }
}
