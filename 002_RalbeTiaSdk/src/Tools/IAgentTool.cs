using System.Text.Json;

namespace RalbeTia.Sdk.Tools;

/// <summary>
/// Tool ejecutable por el agente.
/// </summary>
public interface IAgentTool
{
    /// <summary>Esquema que recibe el modelo para saber cuándo y cómo usarla.</summary>
    ToolDescriptor Descriptor { get; }

    /// <summary>Ejecuta la tool.</summary>
    Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken);

    /// <summary>
    /// Resume la llamada para el registro de traza.
    /// </summary>
    /// <remarks>
    /// El valor por defecto devuelve los argumentos resumidos y redactados.
    /// </remarks>
    string DescribeCall(JsonElement arguments) => ToolArguments.Summarize(arguments);

    /// <summary>
    /// Indica si esta tool es un <b>sondeo del entorno</b>.
    /// </summary>
    /// <remarks>
    /// Por defecto lo toma de <see cref="ToolDescriptor.Sondeo"/>.
    /// </remarks>
    bool EsSondeo(JsonElement arguments) => Descriptor.Sondeo;
}
