namespace RalbeTia.Sdk.Providers;

// Eventos incrementales del stream, neutrales al proveedor. El bucle del agente los reenvía al
// TurnSink (por hook) sin saber qué proveedor corrió.
public abstract record ModelStreamEvent
{
    /// <summary>
    /// Text and thinking arrive as separate event types so a sink can handle visible output apart
    /// from reasoning without inspecting the payload.
    /// </summary>
    public sealed record TextDelta(string Text) : ModelStreamEvent;
    public sealed record ThinkingDelta(string Text) : ModelStreamEvent;

    // El proveedor armó el tool_use completo (input parseado) listo para ejecutar.
    public sealed record ToolCallReady(ModelContentBlock.ToolUse Call) : ModelStreamEvent;

    // Fin del mensaje: el mensaje completo, la razón de fin y el uso de tokens.
    public sealed record MessageCompleted(ModelMessage Message, ModelStopReason StopReason, ModelUsage Usage) : ModelStreamEvent;
}
