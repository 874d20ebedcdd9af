using System.Text.Json;

using RalbeTia.Sdk.Tools;

namespace RalbeTia.Sdk.Core;

/// <summary>
/// Intercepta cada uso de una tool, antes y después de correrla. Una
/// política va como hook y se prueba sóla, en vez de repetirse en
/// cada tool. Antes puede declarar el resultado sin ejecutar; después
/// puede cambiar el resultado.
/// </summary>
public interface IToolHook
{
    /// <summary>Declaración que se entrega en vez de correr la tool.</summary>
    public ValueTask<string?> AntesAsync(ToolHookContext contexto, CancellationToken cancellationToken)
        => ValueTask.FromResult<string?>(null);

    /// <summary>
    /// The default hands back the same result it received, so a hook that only needs the before
    /// step leaves the output unchanged. Whatever this returns takes the place of the result passed
    /// in.
    /// </summary>
    public ValueTask<ToolResult> DespuesAsync(ToolHookContext contexto, ToolResult resultado, CancellationToken cancellationToken)
        => ValueTask.FromResult(resultado);
}

/// <summary>Todo lo que sabe un hook sobre un uso de tool.</summary>
public sealed record ToolHookContext(
    ToolDescriptor Tool,
    JsonElement Argumentos,
    ToolExecutionContext Ejecucion,
    string Perfil);
