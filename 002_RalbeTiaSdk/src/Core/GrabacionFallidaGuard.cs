using System.Text.RegularExpressions;
using RalbeTia.Sdk.Evaluation;
using RalbeTia.Sdk.Tools;

namespace RalbeTia.Sdk.Core;

/// <summary>
/// Un agente puede contestar "Guardado ✅" después de una grabación fallida, y el usuario recibe una
/// confirmación falsa. <see cref="GrabacionFallidaHook"/> avisa a las claras, pero el modelo a veces lo ignora.
///
/// Si todo lo que se intentó grabar en el turno falló y aun así la respuesta declara éxito, el guarda
/// pide corregirla ANTES de enviar, con la razón del error.
/// </summary>
public sealed partial class GrabacionFallidaGuard : ITurnClosureGuard
{
    /// <summary>
    /// This overload never blocks; the check needs the response text, so it happens in the other
    /// overload.
    /// </summary>
    public string? MotivoParaNoCerrar(
        AgentTurnRequest request,
        DateTimeOffset inicioTurno,
        IReadOnlyList<IAgentTool> toolset,
        TurnToolLog registro)
        => null;

    public string? MotivoParaNoCerrar(
        AgentTurnRequest request,
        DateTimeOffset inicioTurno,
        IReadOnlyList<IAgentTool> toolset,
        TurnToolLog registro,
        string respuesta)
    {
        var escrituras = registro.Snapshot().Where(e => e.Escribe).ToList();
        // Success is flagged only when every write this turn failed; one successful write, or no
        // writes at all, lets the answer through.
        if (escrituras.Count == 0 || escrituras.Any(e => !e.IsError) || !Afirma(respuesta))
        {
            return null;
        }

        // The last failed write supplies the reason shown to the model.
        var ultima = escrituras[^1];
        // The hook's notice is removed so the correction quotes only the tool's own error.
        var razon = ultima.Result.Replace(GrabacionFallidaHook.Aviso, string.Empty).Trim();
        if (razon.Length > 300)
        {
            razon = razon[..300] + "…";
        }

        return $"Tu respuesta dice que quedó grabado, pero lo que intentaste grabar en este turno falló "
               + $"({ultima.Tool}: {razon}). "
               + "Corregí la respuesta: decí qué no se grabó, por qué, y qué puede hacer el usuario. "
               + "No lo vuelvas a intentar salvo que el error diga cómo arreglarlo.";
    }

    /// <summary>
    /// Only the 25 characters before each match are checked for a negation, so "no quedó grabado"
    /// is not taken as a claim of success.
    /// </summary>
    private static bool Afirma(string respuesta)
        => AfirmaGrabado().Matches(respuesta).Any(m =>
            !Negada().IsMatch(respuesta[Math.Max(0, m.Index - 25)..m.Index]));

    /// <summary>Afirmar el éxito (qued[oó] grabado, lo grabé, se grabó, ya está grabado).</summary>
    [GeneratedRegex(@"\b(qued(ó|o|aron)\s+(grabad|guardad|registrad|dad[oa]s?\s+de\s+alta)|(lo|la|los|las)\s+grab(é|e)\b|se\s+grab(ó|o|aron)\b|ya\s+(est(á|a)n?|qued(ó|o))\s+(grabad|guardad))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AfirmaGrabado();

    /// <summary>"No quedó grabado" no es afirmación.</summary>
    [GeneratedRegex(@"\b(no|nunca|tampoco)\s+(\w+\s+)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Negada();
}
