namespace RalbeTia.Sdk.Providers;

/// <summary>Motivo por el que el proveedor cerró el mensaje.</summary>
public enum ModelStopReason
{
    EndTurn,
    ToolUse,
    MaxTokens,
    MaxOutputTokens,
    Other,
}
