using System.Collections.Generic;
using System.Linq;

namespace RalbeTia.Sdk.Evaluation;

/// <summary>
/// Valoración de un ítem de evidencia: su texto literal de la respuesta y si se pudo
/// respaldar con los datos devueltos por las herramientas. <c>Verificado = null</c>
/// significa que no se evaluó contra datos conocidos (proveniencia indeterminada).
/// </summary>
/// <param name="Texto">Texto del ítem de evidencia.</param>
/// <param name="Verificado"><c>true</c>/<c>false</c> respaldado o no; <c>null</c> si no se evaluó.</param>
/// <param name="Motivo">Por qué se dio por respaldado o no (o <c>null</c>).</param>
public sealed record EvidenceItemCheck(string Texto, bool? Verificado, string? Motivo);

/// <summary>
/// Resultado de la fiscalización de la evidencia de una respuesta: estado, confianza
/// declarada y final, ítems valorados, notas y motivo de la rebaja.
/// </summary>
public sealed record EvidenceVerification(
    VerificationState Estado,
    AnswerConfidence? Declarada,
    AnswerConfidence Final,
    IReadOnlyList<EvidenceItemCheck> Items,
    IReadOnlyList<string> Notas,
    string? MotivoRebaja)
{
    /// <summary>Máximo de ítems que viajan en el evento de calidad (ver <see cref="ToFacts"/>).</summary>
    public const int MaxItemsEnEvento = 12;

    /// <summary>Recorte por ítem del texto en el evento.</summary>
    private const int MaxTextoItem = 200;

    /// <summary>Estado como texto snake_case.</summary>
    public static string ToLabel(VerificationState estado) => estado switch
    {
        VerificationState.Verificada => "verificada",
        VerificationState.Parcial => "parcial",
        VerificationState.NoVerificada => "no_verificada",
        _ => "no_aplica",
    };

    /// <summary>Estado como texto snake_case.</summary>
    public string EstadoLabel => ToLabel(Estado);

    /// <summary>
    /// Hechos de la verificación para el evento de calidad. Los ítems se acotan a
    /// <see cref="MaxItemsEnEvento"/> (dicho en <c>notas</c>) y el texto de cada ítem
    /// se recorta.
    /// </summary>
    public Dictionary<string, object?> ToFacts()
    {
        // Take keeps item order and returns every item when there are 12 or fewer. Only the text
        // is cut; the reason passes through unchanged.
        var items = Items.Take(MaxItemsEnEvento)
            .Select(i => new Dictionary<string, object?>
            {
                ["texto"] = Recortar(i.Texto, MaxTextoItem),
                ["verificado"] = i.Verificado,
                ["motivo"] = i.Motivo,
            })
            .ToList();
        // A copy, so adding the truncation note below never changes this record's own Notas list.
        var notas = Notas.ToList();
        // The note is added only when items were actually dropped, and it reports both the shown
        // and the total counts, for example 12 of 30.
        if (Items.Count > MaxItemsEnEvento)
            notas.Add($"Se muestran {MaxItemsEnEvento} de {Items.Count} ítems de evidencia.");
        // The declared confidence goes out as null when the agent did not state one. The final
        // confidence always has a label.
        return new()
        {
            ["estado"] = EstadoLabel,
            ["confianzaDeclarada"] = Declarada is { } d ? AnswerSections.ToLabel(d) : null,
            ["confianzaFinal"] = AnswerSections.ToLabel(Final),
            ["items"] = items,
            ["notas"] = notas,
        };
    }

    private static string Recortar(string texto, int max)
    {
        // Line breaks become spaces before trimming, so each item stays on one line in the event,
        // and breaks at the ends are removed with the rest of the edge whitespace.
        var limpio = texto.Replace('\n', ' ').Replace('\r', ' ').Trim();
        // Measured after cleanup, so a text of 250 characters becomes its first 200, and one of
        // 200 or fewer is kept whole.
        return limpio.Length <= max ? limpio : limpio[..max];
    }
}

/// <summary>
/// Contexto del que se dispone para juzgar los sustentos de la confianza que declara
/// un agente: el <c>contexto_evaluado</c>, las herramientas llamadas en esta consulta
/// y si se exige evidencia declarada.
/// </summary>
/// <param name="ContextoConocido">El <c>contexto_evaluado</c> del par, o <c>null</c> si no hubo.</param>
/// <param name="HerramientasConocidas">
/// Nombres de las herramientas realmente llamadas en esta consulta, o <c>null</c> sin
/// trace.
/// </param>
/// <param name="ExigeEvidencia">
/// <c>true</c> si el criterio del par obliga a evidencia metodológica declarada.
/// </param>
public sealed record VerificationContext(
    string? ContextoConocido,
    IReadOnlySet<string>? HerramientasConocidas,
    bool ExigeEvidencia);
