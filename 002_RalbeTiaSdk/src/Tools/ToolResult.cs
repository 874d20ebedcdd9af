using RalbeTia.Sdk.Providers;

namespace RalbeTia.Sdk.Tools;
//este es el resultado de la herramienta. Lo que se le devuelve al modelo con info estructurada de ganancia para nosotros.

/// <summary>
/// What a tool hands back to the loop.
///
/// <para><b>Two parts, two audiences.</b>
/// <see cref="ModelContent"/> is what goes into the model's context — keep it short, it costs tokens every turn.
/// <see cref="Facts"/> is what the loop can see without the model paraphrasing it.</para>
///
/// <para>Tools do not throw across the boundary to report an expected failure; they return
/// <see cref="IsError"/>. An exception is a bug and propagates.</para>
/// </summary>
public sealed class ToolResult
{
    /// <summary>What the model sees.</summary>
    public required string ModelContent { get; init; }

    /// <summary>True when the tool reports an expected failure.</summary>
    public bool IsError { get; init; }

    /// <summary>Structured outcomes for the loop — never shown to the model.</summary>
    public Dictionary<string, object> Facts { get; init; } = new();

    /// <summary>
    /// Bare tool names the tool asks to have loaded before the next call. Empty by default.
    /// </summary>
    public IReadOnlyList<string> HerramientasACargar { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Images the tool wants shown to the model alongside its content. Empty by default.
    /// </summary>
    public IReadOnlyList<ModelContentBlock.Archivo> Imagenes { get; init; } =
        Array.Empty<ModelContentBlock.Archivo>();

    /// <summary>
    /// True when <see cref="ModelContent"/> is not the whole story.
    /// </summary>
    public bool Truncated { get; init; }

    /// <summary>
    /// False when the loop must hand <see cref="ModelContent"/> to the model whole instead of
    /// cutting it at the tool's <see cref="ToolLimits.MaxResultChars"/>. True by default.
    /// </summary>
    public bool ClipToLimit { get; init; } = true;

    /// <summary>
    /// Optional handle for re-reading a result too large to inline. Null by default.
    /// </summary>
    public string? Huella { get; init; }

    /// <summary>
    /// Use for a normal outcome. A null facts argument becomes a fresh empty dictionary, so the
    /// loop can read Facts without a null check. Pass truncated as true when the content was cut,
    /// so the loop knows there is more. Pass clipToLimit (or summarize) as false when the content
    /// must reach the model whole, past the tool's MaxResultChars: a list of options to choose
    /// from, a record number.
    /// </summary>
    public static ToolResult Ok(string content, Dictionary<string, object>? facts = null, bool truncated = false,
        bool clipToLimit = true, bool summarize = true)
    {
        return new ToolResult
        {
            ModelContent = content,
            Facts = facts ?? new Dictionary<string, object>(),
            Truncated = truncated,
            ClipToLimit = clipToLimit && summarize,
        };
    }

    /// <summary>
    /// A normal outcome given as an object: the model sees it serialized as JSON.
    /// </summary>
    public static ToolResult Ok(object contenido) =>
        Ok(System.Text.Json.JsonSerializer.Serialize(contenido, new System.Text.Json.JsonSerializerOptions
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        }));

    /// <summary>
    /// Use for an expected failure instead of throwing. The message goes to the model as its
    /// content, and IsError lets the loop tell the failure apart. Null facts become an empty
    /// dictionary here too, and Truncated stays false.
    /// </summary>
    public static ToolResult Error(string message, Dictionary<string, object>? facts = null)
    {
        return new ToolResult
        {
            ModelContent = message,
            Facts = facts ?? new Dictionary<string, object>(),
            IsError = true,
        };
    }
}
