using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace RalbeTia.Sdk.Events;

/// <summary>
/// Convierte un <see cref="AgentEventType"/> a su nombre snake_case en JSON
/// (<c>memory_written</c>, <c>proposal_ready</c>, …).
/// <para>
/// Poner el <see cref="JsonStringEnumConverter"/> base SOBRE la propiedad ignora el naming
/// policy global y serializaría <c>MemoryWritten</c> como <c>"MemoryWritten"</c>; este
/// converter fija la política snake_case.
/// </para>
/// </summary>
public sealed class SnakeCaseEnumConverter : JsonStringEnumConverter
{
    /// <summary>
    /// Deja que <see cref="JsonNamingPolicy.SnakeCaseLower"/> parta cada palabra
    /// (<c>ProposalReady</c> → <c>proposal_ready</c>) y acepta también valores enteros
    /// al deserializar.
    /// </summary>
    public SnakeCaseEnumConverter()
        : base(JsonNamingPolicy.SnakeCaseLower, allowIntegerValues: true)
    {
    }
}

/// <summary>
/// Un evento del ciclo observado por Pulso.
/// <para>
/// Un hecho estructurado y etiquetado con su audiencia: Pulso NO interpreta texto libre.
/// </para>
/// </summary>
public sealed class AgentEvent
{
    /// <summary>
    /// Orden de emisión dentro del emitter del turno (empieza en 1, ++ por evento).
    /// </summary>
    [JsonPropertyName("seq")]
    public long Seq { get; set; }

    /// <summary>Sesión de trabajo dueña del turno.</summary>
    [JsonPropertyName("sessionId")]
    public string SessionId { get; init; } = string.Empty;

    /// <summary>Turno dueño del evento (un turno = un mensaje procesado).</summary>
    [JsonPropertyName("turnId")]
    public string TurnId { get; init; } = string.Empty;

    /// <summary>Instante de creación del evento en UTC.</summary>
    [JsonPropertyName("ts")]
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>Qué pasó.</summary>
    [JsonPropertyName("type")]
    [JsonConverter(typeof(SnakeCaseEnumConverter))]
    public AgentEventType Type { get; init; }

    /// <summary>
    /// A quién está destinado.
    /// </summary>
    [JsonPropertyName("audience")]
    [JsonConverter(typeof(SnakeCaseEnumConverter))]
    public AgentEventAudience Audience { get; init; }

    /// <summary>
    /// El texto destinado a Pulso, etiquetado con <see cref="Audience"/>. Ausente cuando
    /// el hecho no implica un texto.
    /// </summary>
    [JsonPropertyName("text")]
    public string? Text { get; init; }

    /// <summary>Los datos del hecho. Ausente en un hecho puramente textual.</summary>
    [JsonPropertyName("facts")]
    public Dictionary<string, object?>? Facts { get; init; }

    /// <summary>Un evento de HECHO: Pulso consume <see cref="Facts"/>, no el texto.</summary>
    public static AgentEvent Fact(
        AgentEventType type,
        Dictionary<string, object?>? facts = null,
        AgentEventAudience audience = AgentEventAudience.User)
    {
        // Only type, facts and audience are set here; session, turn and Seq stay at their defaults
        // until EmitAsync copies the event into one stamped by the emitter, so a caller never has
        // to know them.
        return new AgentEvent
        {
            Type = type,
            Facts = facts,
            Audience = audience,
        };
    }

    /// <summary>
    /// Un evento de hecho CON portador de texto para Pulso (por ejemplo, el nombre de la
    /// proposición). El texto viaja aparte de <paramref name="facts"/> para no mezclar la
    /// prosa con los datos.
    /// </summary>
    public static AgentEvent Generated(
        AgentEventType type,
        string text,
        Dictionary<string, object?>? facts = null,
        AgentEventAudience audience = AgentEventAudience.User)
    {
        // Text is kept out of Facts so consumers read data from Facts alone; an empty text string
        // is still carried as given, never turned into null.
        return new AgentEvent
        {
            Type = type,
            Text = text,
            Facts = facts,
            Audience = audience,
        };
    }
}
