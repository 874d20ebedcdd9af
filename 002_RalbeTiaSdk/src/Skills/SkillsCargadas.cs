using RalbeTia.Sdk.Providers;
using RalbeTia.Sdk.Tools;

namespace RalbeTia.Sdk.Skills;

/// <summary>
/// Recupera, de un historial serializado, las guías de skill que se cargaron con la herramienta <c>skill</c>.
///
/// El contexto que el agente arrastra entre pedidos no es inmortal: cuando hay que recortarlo, lo más viejo es lo que
/// sale, y las guías de skill son largas.
///
/// Lo que hay que reponer son los resultados de esas llamadas juntos con su <c>ToolUse</c> — sin el par, el proveedor
/// rechaza el pedido. Solo cuentan los resultados sin error que traen referencias.
///
/// No tiene efectos: a partir del listado de mensajes devuelve los mensajes juntos que hay que recuperar, uno del
/// asistente con las llamadas y otro del usuario con sus resultados.
/// </summary>
public static class SkillsCargadas
{
    public static IReadOnlyList<ModelMessage> Reponer(IEnumerable<ModelMessage> mensajes)
    {
        // Calls are kept in history order so the later load of the same skill overwrites the
        // earlier one when de-duplicating below.
        var llamadas = new List<ModelContentBlock.ToolUse>();
        // Keyed by ToolUseId; ordinal, since ids are compared exactly. A repeated id keeps the
        // last result seen.
        var resultados = new Dictionary<string, ModelContentBlock.ToolResultBlock>(StringComparer.Ordinal);

        foreach (var bloque in mensajes.SelectMany(m => m.Blocks))
        {
            switch (bloque)
            {
                case ModelContentBlock.ToolUse use when use.Name == SkillTool.ToolName:
                    llamadas.Add(use);
                    break;

                // Failed results and results without references are never restored; their calls
                // are dropped below for lack of a pair.
                case ModelContentBlock.ToolResultBlock { IsError: false } r
                    when r.Referencias is { Count: > 0 }:
                    resultados[r.ToolUseId] = r;
                    break;
            }
        }

        // Una por nombre y la más reciente gana: cargar la misma dos veces es posible.
        var unicas = new Dictionary<string, (ModelContentBlock.ToolUse Use, ModelContentBlock.ToolResultBlock Res)>(
            StringComparer.OrdinalIgnoreCase);

        foreach (var llamada in llamadas)
        {
            // A call whose result was trimmed or filtered out is skipped, so every returned
            // ToolUse has its matching result.
            if (resultados.TryGetValue(llamada.Id, out var resultado))
                unicas[llamada.Input.GetString("nombre") ?? llamada.Id] = (llamada, resultado);
        }

        // Lo que no se puede reponer entero no se repone a medias: una llamada sin el resultado que le corresponde
        // sería exactamente el par que el proveedor rechaza.
        if (unicas.Count == 0)
            return Array.Empty<ModelMessage>();

        // Both messages iterate the same dictionary values, so calls and results come out in the
        // same order and count.
        return
        [
            new ModelMessage(ModelRole.Assistant, [.. unicas.Values.Select(p => (ModelContentBlock)p.Use)]),
            new ModelMessage(ModelRole.User, [.. unicas.Values.Select(p => (ModelContentBlock)p.Res)])
        ];
    }
}
