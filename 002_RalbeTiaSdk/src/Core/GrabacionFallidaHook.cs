using RalbeTia.Sdk.Evaluation;
using RalbeTia.Sdk.Tools;

namespace RalbeTia.Sdk.Core;

/// <summary>
/// El resultado de la tool no dice si resolvió, y el modelo a veces da una grabación fallida por hecha.
/// Al error de una herramienta de escritura se le agrega un aviso de que NO quedó grabado.
///
/// Si aun así el modelo AFIRMA haberlo grabado, lo frena <see cref="GrabacionFallidaGuard"/> a la salida.
/// </summary>
public sealed class GrabacionFallidaHook : IToolHook
{
    /// <summary>El texto se nota a la vista: un modelo cansado lo ignora.</summary>
    internal const string Aviso = "\n\n[Esto NO se grabó. No le digas al usuario que quedó grabado: decile qué falló y qué puede hacer.]";

    public ValueTask<ToolResult> DespuesAsync(ToolHookContext contexto, ToolResult resultado, CancellationToken cancellationToken)
    {
        // The Contains check keeps the notice from being appended twice when the hook runs again
        // on the same result.
        if (!resultado.IsError || contexto.Tool.Category != ToolCategory.Escritura
                               || resultado.ModelContent.Contains(Aviso, StringComparison.Ordinal))
        {
            return new ValueTask<ToolResult>(resultado);
        }

        // A new result is built that copies every field and appends only the notice; any field
        // added to ToolResult must be copied here too.
        return new ValueTask<ToolResult>(new ToolResult
        {
            ModelContent = resultado.ModelContent + Aviso,
            Facts = resultado.Facts,
            IsError = true,
            Truncated = resultado.Truncated,
            Huella = resultado.Huella,
            HerramientasACargar = resultado.HerramientasACargar,
            Imagenes = resultado.Imagenes,
        });
    }
}
