/*
 * Holds the record written as one JSONL line per agent turn, with tool calls, specialist runs and
 * screen data nested as child objects. System.Text.Json maps each property to the key in its
 * JsonPropertyName attribute. Renaming a C# property therefore leaves the file format unchanged,
 * but editing an attribute string breaks readers of existing lines. Every property is init-only,
 * so a turn is filled in one object initializer. When a line is read back, keys missing from it
 * keep the initializer defaults: Version 1, empty strings, an empty Tools list, and null or zero
 * elsewhere.
 */
using System.Text.Json.Serialization;

namespace RalbeTia.Sdk.Persistence;

/// <summary>
/// Una línea del JSONL de métricas: el resumen de UN turno. Los nombres JSON son los que leen
/// el dashboard y el consumo mensual (<c>sessionId</c>, <c>tokensEntrada</c>, <c>ts</c>…).
/// </summary>
public sealed class AgentTurnMetrics
{
    [JsonPropertyName("v")]
    public int Version { get; init; } = 1;

    [JsonPropertyName("fecha")]
    public string Fecha { get; init; } = string.Empty;

    /// <summary>
    /// Fecha is a separate string, and nothing here keeps it consistent with Timestamp, which
    /// serialises as ISO 8601 text including its offset.
    /// </summary>
    [JsonPropertyName("ts")]
    public DateTimeOffset Timestamp { get; init; }

    [JsonPropertyName("sessionId")]
    public string SessionId { get; init; } = string.Empty;

    [JsonPropertyName("turnId")]
    public string TurnId { get; init; } = string.Empty;

    /// <summary>Número del turno dentro de la sesión (1, 2, …); lo fija el store al escribir.</summary>
    [JsonPropertyName("indiceEnSesion")]
    public int IndiceEnSesion { get; init; }

    [JsonPropertyName("alias")]
    public string? Alias { get; init; }

    [JsonPropertyName("usuario")]
    public string? Usuario { get; init; }

    [JsonPropertyName("pantalla")]
    public AgentTurnScreenMetric? Pantalla { get; init; }

    [JsonPropertyName("pregunta")]
    public string? Pregunta { get; init; }

    [JsonPropertyName("adjuntos")]
    public int Adjuntos { get; init; }

    [JsonPropertyName("modelo")]
    public string? Modelo { get; init; }

    [JsonPropertyName("proveedor")]
    public string? Proveedor { get; init; }

    [JsonPropertyName("clave")]
    public string? Clave { get; init; }

    /// <summary>
    /// Init-only fixes the reference, not the contents, so tool entries can still be added to this
    /// list after construction. A line containing "tools": null reads back as null, replacing the
    /// empty default.
    /// </summary>
    [JsonPropertyName("tools")]
    public List<AgentTurnToolMetric> Tools { get; init; } = new();

    /// <summary>
    /// Unlike Tools, this list defaults to null, so readers must handle both null and empty.
    /// </summary>
    [JsonPropertyName("retries")]
    public List<string>? Retries { get; init; }

    /// <summary>
    /// The token counts are plain int and are never checked against each other. A count above
    /// 2,147,483,647 in a line makes deserialisation fail.
    /// </summary>
    [JsonPropertyName("tokensEntrada")]
    public int TokensEntrada { get; init; }

    [JsonPropertyName("tokensCacheados")]
    public int TokensCacheados { get; init; }

    [JsonPropertyName("tokensEscritosCache")]
    public int TokensEscritosCache { get; init; }

    [JsonPropertyName("tokensEscritosCache1h")]
    public int TokensEscritosCache1h { get; init; }

    [JsonPropertyName("tokensSalida")]
    public int TokensSalida { get; init; }

    [JsonPropertyName("iteraciones")]
    public int Iteraciones { get; init; }

    [JsonPropertyName("segundos")]
    public double Segundos { get; init; }

    [JsonPropertyName("confianza")]
    public string? Confianza { get; init; }

    [JsonPropertyName("verificacionEstado")]
    public string? VerificacionEstado { get; init; }

    [JsonPropertyName("confianzaFinal")]
    public string? ConfianzaFinal { get; init; }

    [JsonPropertyName("conclusion")]
    public string? Conclusion { get; init; }

    [JsonPropertyName("evidencia")]
    public IReadOnlyList<string>? Evidencia { get; init; }

    [JsonPropertyName("descartado")]
    public IReadOnlyList<string>? Descartado { get; init; }

    [JsonPropertyName("especialistaResultado")]
    public string? EspecialistaResultado { get; init; }

    [JsonPropertyName("especialistas")]
    public List<AgentTurnSpecialistMetric>? Especialistas { get; init; }

    [JsonPropertyName("respuesta")]
    public string? Respuesta { get; init; }

    /// <summary>
    /// Exito and Error are set independently; nothing here requires Error to be null when Exito is
    /// true.
    /// </summary>
    [JsonPropertyName("exito")]
    public bool Exito { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }

    [JsonPropertyName("senales")]
    public List<string>? Senales { get; init; }
}
