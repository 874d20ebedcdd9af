/*
 * Emits a version card event for a saved proposal and builds the text footer that tells the agent
 * how to undo it with revertir_version. EmitirAsync and Pie both use the version number, one for
 * the card event and the other for text.
 */
using System.Globalization;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Tools;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Tarjeta de versión: la propuesta queda grabada y la tarjeta trae Deshacer
/// (<c>revertir_version</c> con el número).
/// </summary>
internal static class VersionTarjeta
{
    public static Task EmitirAsync(
        ToolExecutionContext context,
        int numero,
        string titulo,
        int cantidad,
        CancellationToken ct)
    {
        return context.Emitter.EmitFactAsync(AgentEventType.CardCurrentVersion, new Dictionary<string, object>
        {
            ["tipo"] = "version",
            ["propuesta"] = numero.ToString(CultureInfo.InvariantCulture),
            ["cantidad"] = cantidad,
            ["cuentaDescripcion"] = titulo,
        }, ct);
    }

    public static string Pie(int? numero)
    {
        // A null number gives an empty string, so appending the footer adds nothing. With 12, it
        // names version #12 and revertir_version with 12.
        if (numero is not { } n)
        {
            return "";
        }

        return $"\nQuedó como versión #{n}: la tarjeta trae Deshacer. Si después pide deshacerlo, " +
               $"`revertir_version` con el número {n}.\n";
    }
}
